/*
 * Holds at most one pending capture of the open retainer's inventory stacks and commits it to a
 * profile. CaptureOpenRetainer reads stacks from the reader into the pending state.
 * AssignPendingCapture writes that state into the shared RetainerCaptureSession and the sync
 * metadata store, then clears it. SyncOpenRetainerToProfile runs both steps in one call, and
 * Discard and Dispose drop the pending state without saving it.
 */
using Soldavia.DalamudExporter.Inventory;

namespace Soldavia.DalamudExporter.Retainers;

public sealed class RetainerCaptureService : IDisposable
{
    private readonly IRetainerStackCaptureReader retainerInventoryReader;
    private readonly RetainerCaptureSession session;
    private readonly IRetainerSyncMetadataStore profileStore;
    /// <summary>
    /// Null whenever nothing awaits assignment; capturing sets it, and assigning, discarding and
    /// disposing clear it.
    /// </summary>
    private PendingRetainerCaptureState? pendingCapture;

    internal RetainerCaptureService(IRetainerStackCaptureReader retainerInventoryReader, RetainerCaptureSession session, IRetainerSyncMetadataStore profileStore)
    {
        this.retainerInventoryReader = retainerInventoryReader;
        this.session = session;
        this.profileStore = profileStore;
    }

    public RetainerCaptureResult CaptureOpenRetainer(RetainerProfile? profile = null)
    {
        // Cleared before reading so that if the reader throws, no earlier capture stays pending
        // and can be assigned by mistake.
        pendingCapture = null;
        var stacks = retainerInventoryReader.CaptureCurrentRetainerStacks(profile?.FriendlyName);

        var message = $"Captured {stacks.Count} stack(s).";
        pendingCapture = new PendingRetainerCaptureState(DateTimeOffset.UtcNow, stacks, profile, message);
        return new RetainerCaptureResult(true, message);
    }

    public RetainerCaptureResult SyncOpenRetainerToProfile(RetainerProfile profile)
    {
        var openCaptureResult = CaptureOpenRetainer(profile);
        if (!openCaptureResult.Succeeded)
        {
            return openCaptureResult;
        }

        if (pendingCapture is null)
        {
            return openCaptureResult;
        }

        return AssignPendingCapture(profile);
    }

    public RetainerCaptureResult AssignPendingCapture(RetainerProfile profile)
    {
        // Checked before the pending test, so rejecting an inactive profile leaves the pending
        // capture in place for another profile.
        if (!profile.IsActive)
        {
            return new RetainerCaptureResult(false, $"{profile.FriendlyName} is inactive. Activate the profile before capturing.");
        }

        if (pendingCapture is null)
        {
            return new RetainerCaptureResult(false, "No pending capture. Capture the open retainer first.");
        }

        // The session record and the store's metadata use the same timestamp and stack count, so
        // both agree on when and how much was captured.
        session.SaveCapture(profile, pendingCapture.Stacks, pendingCapture.CapturedAt);
        profileStore.UpdateSyncMetadata(profile.ProfileId, pendingCapture.CapturedAt, pendingCapture.Stacks.Count);
        // Cleared after saving so the same capture cannot be assigned to a second profile.
        pendingCapture = null;

        return new RetainerCaptureResult(true, $"Assigned capture to {profile.FriendlyName} (Retainer Slot {profile.ExportIndex}).");
    }

    public void DiscardPendingCapture()
    {
        pendingCapture = null;
    }

    public bool IsPendingCaptureResolvingPages => false;

    public string PendingCaptureStatus => pendingCapture?.StatusMessage ?? string.Empty;

    public bool HasPendingCapture => pendingCapture is not null;

    public int PendingStackCount => pendingCapture?.Stacks.Count ?? 0;
    public RetainerCaptureSession Session => session;

    public void Dispose()
    {
        pendingCapture = null;
    }
}
