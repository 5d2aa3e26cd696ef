using Soldavia.DalamudExporter.Inventory;

namespace Soldavia.DalamudExporter.Retainers;

/// <summary>
/// Receives the time and stack count of a capture assigned to a profile.
/// </summary>
public interface IRetainerSyncMetadataStore
{
    void UpdateSyncMetadata(Guid profileId, DateTimeOffset capturedAt, int stackCount);
}

/// <summary>
/// The stacks captured for one profile, kept until the next successful upload.
/// </summary>
public sealed record RetainerCaptureRecord(
    Guid ProfileId,
    int RetainerIndex,
    string FriendlyName,
    DateTimeOffset CapturedAt,
    IReadOnlyList<ObservedInventoryStack> Stacks);

public sealed record RetainerCaptureResult(bool Succeeded, string Message);

/// <summary>
/// A capture read from the open retainer and not yet assigned to a profile.
/// </summary>
public sealed record PendingRetainerCaptureState(
    DateTimeOffset CapturedAt,
    IReadOnlyList<ObservedInventoryStack> Stacks,
    RetainerProfile? Profile,
    string StatusMessage);
