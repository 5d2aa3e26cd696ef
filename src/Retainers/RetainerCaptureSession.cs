/*
 * Keeps in memory the latest capture for each retainer profile, keyed by profile id, and answers
 * queries about what this session has captured so far.
 */
namespace Soldavia.DalamudExporter.Retainers;

public sealed class RetainerCaptureSession
{
    private readonly Dictionary<Guid, RetainerCaptureRecord> capturesByProfileId = new();

    public void SaveCapture(RetainerProfile profile, IReadOnlyList<Inventory.ObservedInventoryStack> stacks, DateTimeOffset? capturedAt = null)
    {
        // Assigning through the indexer replaces any earlier capture for the same profile; a null
        // capturedAt falls back to the current UTC time.
        capturesByProfileId[profile.ProfileId] = new RetainerCaptureRecord(profile.ProfileId, profile.ExportIndex, profile.FriendlyName, capturedAt ?? DateTimeOffset.UtcNow, stacks);
    }

    public int GetCapturedStackCount(Guid profileId) => capturesByProfileId.TryGetValue(profileId, out var record) ? record.Stacks.Count : 0;

    public DateTimeOffset? GetCapturedAt(Guid profileId) => capturesByProfileId.TryGetValue(profileId, out var record) ? record.CapturedAt : null;

    public bool IsProfileSynced(Guid profileId) => capturesByProfileId.ContainsKey(profileId);

    public int GetCapturedRetainerCount() => capturesByProfileId.Count;

    /// <summary>
    /// Sorted by retainer slot, so captures saved for slots 3 and then 1 come back in the order 1,
    /// 3.
    /// </summary>
    public IReadOnlyList<RetainerCaptureRecord> GetCaptures() => capturesByProfileId.Values.OrderBy(record => record.RetainerIndex).ToList();

    public void ClearSession() => capturesByProfileId.Clear();
}
