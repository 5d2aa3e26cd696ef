namespace Soldavia.DalamudExporter.Retainers;

/// <summary>
/// One configured retainer slot. The setup screen edits copies of these in place and hands them
/// back to the store to save.
/// </summary>
public sealed class RetainerProfile
{
    public Guid ProfileId { get; set; }

    public string FriendlyName { get; set; } = string.Empty;

    public int ExportIndex { get; set; }

    public bool IsActive { get; set; }

    public int SortOrder { get; set; }

    public string? Marker { get; set; }

    /// <summary>
    /// Round-trip ("O") UTC time of the last capture assigned to this profile, or null.
    /// </summary>
    public string? LastSyncedAtUtc { get; set; }

    public int LastCapturedStackCount { get; set; }
}
