using System.Globalization;
using System.Text.Json.Serialization;

namespace Soldavia.DalamudExporter.Retainers;

/// <summary>
/// The device's pairing state as saved. Times are stored as round-trip ("O") strings.
/// </summary>
public sealed record PairingStateSnapshot
{
    public string? PairingRequestDeviceId { get; init; }

    public string? PendingPairingId { get; init; }

    public string? PendingPairingCode { get; init; }

    public string? PendingPairingExpiresAtUtc { get; init; }

    public string? DeviceToken { get; init; }

    public string? PluginSessionId { get; init; }

    public string? PluginDeviceId { get; init; }

    public string? LastSuccessfulAuthAtUtc { get; init; }

    public string? LastSuccessfulSyncAtUtc { get; init; }

    public string? LastAuthErrorMessage { get; init; }

    [JsonIgnore]
    public bool HasPendingPairing => !string.IsNullOrWhiteSpace(PendingPairingId);

    [JsonIgnore]
    public bool HasDeviceToken => !string.IsNullOrWhiteSpace(DeviceToken);

    /// <summary>
    /// True only for a pending code whose expiry time has passed; an unreadable expiry never
    /// counts as expired.
    /// </summary>
    public bool HasPendingPairingExpired()
    {
        return HasPendingPairing &&
               DateTimeOffset.TryParse(PendingPairingExpiresAtUtc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var expiresAt) &&
               expiresAt <= DateTimeOffset.UtcNow;
    }
}
