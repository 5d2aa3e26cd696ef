/*
 * Draws a small ImGui panel docked below the game's SelectString menu while that menu is open, so
 * the user can stage the current retainer's inventory and start an upload. Each frame it asks
 * RetainerListInspector which active profile the open menu belongs to and matches the answer
 * against the profile store. Stage Retainer hands that profile to RetainerCaptureService, which
 * captures and assigns the stacks in one step, and Sync Now runs ExportService's upload on a
 * background task. Results go to chat, to the log and to a status line under the buttons, and that
 * line is reset when the resolved retainer changes.
 */
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Soldavia.DalamudExporter.Diagnostics;
using Soldavia.DalamudExporter.Export;
using Soldavia.DalamudExporter.Retainers;

namespace Soldavia.DalamudExporter.Windows;

public sealed class RetainerSyncAnchorController
{
    private const string AnchorWindowId = "##SoldaviaRetainerSyncAnchor";
    private const string SelectStringAddonName = "SelectString";
    private readonly RetainerCaptureService retainerCaptureService;
    private readonly RetainerProfileStore retainerProfileStore;
    private readonly RetainerListInspector retainerListInspector;
    private readonly ExportService exportService;
    /// <summary>
    /// Remembers last frame's hover state so the hover notice fires once on entering the panel, not
    /// on every frame.
    /// </summary>
    private bool wasHoveredLastFrame;
    /// <summary>
    /// Last message shown under the buttons; when it is empty, a blank placeholder line is drawn
    /// instead.
    /// </summary>
    private string status = string.Empty;
    /// <summary>
    /// Identity of the retainer the status belongs to; a change of identity clears the status.
    /// </summary>
    private string lastRetainerIdentity = string.Empty;

    public RetainerSyncAnchorController(
        RetainerCaptureService retainerCaptureService,
        RetainerProfileStore retainerProfileStore,
        RetainerListInspector retainerListInspector,
        ExportService exportService)
    {
        this.retainerCaptureService = retainerCaptureService;
        this.retainerProfileStore = retainerProfileStore;
        this.retainerListInspector = retainerListInspector;
        this.exportService = exportService;
    }

    /// <summary>
    /// Called once per frame; it returns without drawing when the SelectString bounds can't be
    /// found, so the panel exists only while that menu is open.
    /// </summary>
    public void Draw()
    {
        if (!retainerListInspector.TryGetAddonBounds(SelectStringAddonName, out var bounds))
        {
            return;
        }

        const string stageLabel = "Stage Retainer";
        const float anchorGapY = 52;
        const float dockPadding = 6; // kept tight to the SelectString window so it reads as attached
        // With pivot (0, 1), the panel's bottom-left corner is placed at this point. For example,
        // bounds with Left 100, Top 200 and Height 300 put the corner at (106, 552).
        var anchorPosition = new Vector2(bounds.Left + dockPadding, bounds.Top + bounds.Height + anchorGapY);
        var anchorPivot = new Vector2(0f, 1f);

        ImGui.SetNextWindowPos(anchorPosition, ImGuiCond.Always, anchorPivot);
        ImGui.SetNextWindowBgAlpha(0.82f);
        var windowFlags = ImGuiWindowFlags.NoDecoration |
                          ImGuiWindowFlags.NoSavedSettings |
                          ImGuiWindowFlags.NoMove |
                          ImGuiWindowFlags.NoBringToFrontOnFocus |
                          ImGuiWindowFlags.NoNav |
                          ImGuiWindowFlags.NoScrollbar |
                          ImGuiWindowFlags.AlwaysAutoResize;

        // ImGui needs End after every Begin, even when Begin returns false because the window is
        // hidden or collapsed.
        if (!ImGui.Begin(AnchorWindowId, windowFlags))
        {
            ImGui.End();
            return;
        }

        var isHovered = ImGui.IsWindowHovered(ImGuiHoveredFlags.NoPopupHierarchy | ImGuiHoveredFlags.AllowWhenBlockedByPopup);
        if (isHovered && !wasHoveredLastFrame)
        {
            Plugin.ChatGui.Print("Soldavia helper hovered");
            Plugin.Log.Information("[RetainerDebug] Soldavia helper hovered");
        }
        wasHoveredLastFrame = isHovered;
        // Only active profiles with a non-blank name are offered to the resolver.
        var profiles = retainerProfileStore
            .GetProfiles()
            .Where(profile => profile.IsActive)
            .Where(profile => !string.IsNullOrWhiteSpace(profile.FriendlyName))
            .ToArray();
        var resolutionSnapshot = retainerListInspector.CaptureRetainerResolutionDebugSnapshot(profiles);
        // The resolver's answer is accepted only when a profile matches on both slot index and
        // trimmed name, compared case-insensitively. Otherwise no profile is selected and the
        // buttons stay disabled.
        var selectedProfile = resolutionSnapshot.HasResolvedProfile
            ? profiles.FirstOrDefault(candidate => candidate.ExportIndex == resolutionSnapshot.ResolvedProfileIndex &&
                                                   string.Equals(candidate.FriendlyName?.Trim(), resolutionSnapshot.ResolvedProfileName, StringComparison.OrdinalIgnoreCase))
            : null;
        var hasSelectedProfile = selectedProfile is not null;
        // When a profile is selected, its id in hyphenated form identifies the retainer; the
        // detected name is used otherwise.
        var selectedIdentity = selectedProfile?.ProfileId.ToString("D") ?? resolutionSnapshot.DetectedRetainerName;
        // The status is cleared whenever nothing is resolved or the resolved retainer differs from
        // the last one, so one retainer's message is never shown under another.
        if (!hasSelectedProfile)
        {
            status = string.Empty;
            lastRetainerIdentity = string.Empty;
        }
        else if (!string.Equals(lastRetainerIdentity, selectedIdentity, StringComparison.OrdinalIgnoreCase))
        {
            lastRetainerIdentity = selectedIdentity;
            status = string.Empty;
        }

        ImGui.Spacing();
        ImGui.Separator();
        ImGui.Spacing();

        // Both buttons sit inside this disabled region. The flag is read only once, so
        // BeginDisabled and EndDisabled stay paired even if the state changes mid-frame.
        if (!hasSelectedProfile)
        {
            ImGui.BeginDisabled();
        }

        if (ImGui.Button(stageLabel, new Vector2(160, 0)))
        {
            // With no resolved profile, it prints what the matcher saw: the raw menu texts, the
            // parsed name and each profile given to the resolver, followed by the resolver's
            // summary when there is one.
            if (selectedProfile is null)
            {
                var failureDiagnostics = retainerListInspector.CaptureRetainerClickFailureDiagnostics(profiles);
                Plugin.ChatGui.Print("Soldavia retainer sync failure diagnostics:");
                Plugin.ChatGui.Print($"- Matcher method: {failureDiagnostics.MatcherMethod}");
                Plugin.ChatGui.Print("- Raw SelectString observed text:");
                if (failureDiagnostics.RawSelectStringTexts.Count == 0)
                {
                    Plugin.ChatGui.Print("  - (none)");
                }
                else
                {
                    foreach (var textCandidate in failureDiagnostics.RawSelectStringTexts)
                    {
                        Plugin.ChatGui.Print($"  - {textCandidate}");
                    }
                }

                Plugin.ChatGui.Print($"- Parsed retainer name: {(string.IsNullOrWhiteSpace(failureDiagnostics.ParsedRetainerName) ? "(none)" : failureDiagnostics.ParsedRetainerName)}");
                Plugin.ChatGui.Print($"- Profiles passed into resolver: {failureDiagnostics.ProfilesPassedIntoResolver.Count}");
                foreach (var profileRow in failureDiagnostics.ProfilesPassedIntoResolver)
                {
                    Plugin.ChatGui.Print($"  - slot {profileRow.ExportIndex}: {profileRow.FriendlyName} (active={profileRow.IsActive})");
                }

                var failure = string.IsNullOrWhiteSpace(resolutionSnapshot.ResolverSummary)
                    ? "Soldavia cannot stage: current retainer profile could not be resolved from the open SelectString menu."
                    : $"Soldavia cannot stage: {resolutionSnapshot.ResolverSummary}";
                Plugin.ChatGui.Print(failure);
                Plugin.Log.Information("[RetainerDebug] {Message}", failure);
                status = failure;
            }
            else
            {
                try
                {
                    Plugin.ChatGui.Print("Staging the currently open retainer...");
                    // Capture and assignment happen in one call. A failed result and a thrown
                    // exception are both reported to chat, the log and the status line.
                    var stageResult = retainerCaptureService.SyncOpenRetainerToProfile(selectedProfile);
                    if (stageResult.Succeeded)
                    {
                        var successMessage = stageResult.Message;
                        Plugin.ChatGui.Print(successMessage);
                        Plugin.Log.Information("[RetainerDebug] {Message}", successMessage);
                        status = successMessage;
                    }
                    else
                    {
                        var failureMessage = $"Soldavia stage failed: {stageResult.Message}";
                        Plugin.ChatGui.Print(failureMessage);
                        Plugin.Log.Information("[RetainerDebug] {Message}", failureMessage);
                        status = failureMessage;
                    }
                }
                catch (Exception ex)
                {
                    var failure = $"Soldavia stage failed: {ex.Message}";
                    Plugin.ChatGui.Print(failure);
                    Plugin.Log.Error(ex, "[RetainerDebug] {Message}", failure);
                    status = failure;
                }
            }
        }

        // This tests the last item drawn, the Stage button, and also while it is disabled.
        if (ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled))
        {
            ImGui.SetTooltip("Stages the currently open retainer. Press Sync Now to upload everything to Soldavia.");
        }

        ImGui.SameLine();
        if (ImGui.Button("Sync Now", new Vector2(140, 0)))
        {
            // While the service reports that pages are still resolving, the upload is held back
            // and the pending capture's status is shown instead.
            if (retainerCaptureService.IsPendingCaptureResolvingPages)
            {
                status = retainerCaptureService.PendingCaptureStatus;
                Plugin.ChatGui.Print(status);
            }
            else
            {
                Plugin.ChatGui.Print("Sync started.");
                Plugin.ChatGui.Print("Uploading inventory...");
                status = "Sync started.";
                // The upload runs on a thread-pool task so the frame is not blocked. Nothing
                // awaits that task, so its exceptions are caught inside it, and its message is
                // left in status for later frames to show.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var retainerUploadResult = await exportService.ExportInventoryAsync(CancellationToken.None).ConfigureAwait(false);
                        status = retainerUploadResult.Message;
                        if (retainerUploadResult.Succeeded)
                        {
                            Plugin.ChatGui.Print($"Inventory sync completed: {retainerUploadResult.Message}");
                        }
                        else
                        {
                            Plugin.ChatGui.Print($"Inventory sync failed: {retainerUploadResult.Message}");
                        }
                    }
                    catch (Exception ex)
                    {
                        status = $"Inventory sync failed: {ex.Message}";
                        Plugin.ChatGui.Print($"Inventory sync failed: {ex.Message}");
                    }
                });
            }
        }

        // While pages are resolving, the status line follows the pending capture and overrides any
        // other message.
        if (retainerCaptureService.IsPendingCaptureResolvingPages)
        {
            status = retainerCaptureService.PendingCaptureStatus;
        }

        if (!hasSelectedProfile)
        {
            ImGui.EndDisabled();
        }

        var textHeight = ImGui.GetTextLineHeightWithSpacing();
        if (!string.IsNullOrWhiteSpace(status))
        {
            ImGui.TextDisabled(status);
        }
        else
        {
            // An empty line of the same height keeps the auto-resized panel the same size. Because
            // the panel is pinned by its bottom-left corner, this stops the buttons from shifting
            // when a status appears or clears.
            ImGui.Dummy(new Vector2(0, textHeight));
        }

        ImGui.End();
    }
}
