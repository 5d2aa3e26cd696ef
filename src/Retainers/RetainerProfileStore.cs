using System.Text.Json;
using Dalamud.Plugin;

namespace Soldavia.DalamudExporter.Retainers;

/// <summary>
/// Holds the retainer profiles and the device's pairing state, saved as one JSON file under the
/// plugin's config directory and read back when the plugin loads. Uploads run off the draw thread,
/// so every access takes the same lock.
/// </summary>
public sealed class RetainerProfileStore : IRetainerSyncMetadataStore
{
    private const int MaxRetainerSlot = 8;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private readonly object gate = new();
    private readonly string filePath;
    private StoredState state;

    public RetainerProfileStore(IDalamudPluginInterface pluginInterface)
    {
        filePath = Path.Combine(pluginInterface.ConfigDirectory.FullName, "retainer-profiles.json");
        state = File.Exists(filePath)
            ? JsonSerializer.Deserialize<StoredState>(File.ReadAllText(filePath)) ?? new StoredState()
            : new StoredState();
    }

    public IReadOnlyList<RetainerProfile> GetProfiles()
    {
        lock (gate)
        {
            return state.Profiles.ToArray();
        }
    }

    public bool HasProfiles()
    {
        lock (gate)
        {
            return state.Profiles.Count > 0;
        }
    }

    /// <summary>
    /// Replaces the saved profiles with the drafts. Refused, with the reason, when a slot
    /// is outside 1 to 8, an active slot has no display name, or two drafts share a slot.
    /// </summary>
    public ProfileSaveResult SaveProfiles(IReadOnlyList<RetainerProfile> drafts)
    {
        var outOfRange = drafts.FirstOrDefault(profile => profile.ExportIndex is < 1 or > MaxRetainerSlot);
        if (outOfRange is not null)
        {
            return new ProfileSaveResult(false, $"Retainer slot {outOfRange.ExportIndex} is not between 1 and {MaxRetainerSlot}.");
        }

        var unnamed = drafts.FirstOrDefault(profile => profile.IsActive && string.IsNullOrWhiteSpace(profile.FriendlyName));
        if (unnamed is not null)
        {
            return new ProfileSaveResult(false, $"Display name is required for active slot {unnamed.ExportIndex}.");
        }

        var repeated = drafts.GroupBy(profile => profile.ExportIndex).FirstOrDefault(group => group.Count() > 1);
        if (repeated is not null)
        {
            return new ProfileSaveResult(false, $"Retainer slot {repeated.Key} is used by more than one retainer.");
        }

        lock (gate)
        {
            state.Profiles = drafts.ToList();
            Save();
        }

        return new ProfileSaveResult(true, $"Saved {drafts.Count} retainer profile(s).");
    }

    public void UpdateSyncMetadata(Guid profileId, DateTimeOffset capturedAt, int stackCount)
    {
        lock (gate)
        {
            var profile = state.Profiles.FirstOrDefault(candidate => candidate.ProfileId == profileId);
            if (profile is null)
            {
                return;
            }

            profile.LastSyncedAtUtc = capturedAt.ToUniversalTime().ToString("O");
            profile.LastCapturedStackCount = stackCount;
            Save();
        }
    }

    public PairingStateSnapshot GetPairingState()
    {
        lock (gate)
        {
            return state.Pairing;
        }
    }

    public string GetOrCreatePairingRequestDeviceId()
    {
        var deviceId = GetPairingState().PairingRequestDeviceId;
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            return deviceId;
        }

        deviceId = Guid.NewGuid().ToString("D");
        UpdatePairing(pairing => pairing with { PairingRequestDeviceId = deviceId });
        return deviceId;
    }

    public void SetPendingPairing(string pairingId, string pairingCode, string expiresAtUtc)
        => UpdatePairing(pairing => pairing with
        {
            PendingPairingId = pairingId,
            PendingPairingCode = pairingCode,
            PendingPairingExpiresAtUtc = expiresAtUtc,
        });

    public void ClearPendingPairing()
        => UpdatePairing(pairing => pairing with
        {
            PendingPairingId = null,
            PendingPairingCode = null,
            PendingPairingExpiresAtUtc = null,
        });

    /// <summary>
    /// Stores the device token and ids that the completed pairing gave, and ends the pending
    /// pairing it came from.
    /// </summary>
    public void SetPairedDevice(
        string pluginSessionId,
        string? pluginDeviceId,
        string deviceToken,
        string? pairingId,
        string? pairingCode,
        string? pairingExpiresAtUtc)
        => UpdatePairing(pairing => pairing with
        {
            PendingPairingId = null,
            PendingPairingCode = null,
            PendingPairingExpiresAtUtc = null,
            DeviceToken = deviceToken,
            PluginSessionId = pluginSessionId,
            PluginDeviceId = pluginDeviceId,
            LastAuthErrorMessage = null,
        });

    /// <summary>
    /// Forgets everything about pairing, the pairing request device id included, so the next
    /// request creates a fresh one.
    /// </summary>
    public void ResetPairingState() => UpdatePairing(_ => new PairingStateSnapshot());

    public void MarkSuccessfulAuth()
        => UpdatePairing(pairing => pairing with { LastSuccessfulAuthAtUtc = DateTimeOffset.UtcNow.ToString("O"), LastAuthErrorMessage = null });

    public void MarkSuccessfulSync()
        => UpdatePairing(pairing => pairing with { LastSuccessfulSyncAtUtc = DateTimeOffset.UtcNow.ToString("O") });

    public void MarkAuthFailure(string message)
        => UpdatePairing(pairing => pairing with { LastAuthErrorMessage = message });

    private void UpdatePairing(Func<PairingStateSnapshot, PairingStateSnapshot> change)
    {
        lock (gate)
        {
            state.Pairing = change(state.Pairing);
            Save();
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        File.WriteAllText(filePath, JsonSerializer.Serialize(state, JsonOptions));
    }

    private sealed class StoredState
    {
        public List<RetainerProfile> Profiles { get; set; } = new();

        public PairingStateSnapshot Pairing { get; set; } = new();
    }
}

public sealed record ProfileSaveResult(bool Succeeded, string Message);
