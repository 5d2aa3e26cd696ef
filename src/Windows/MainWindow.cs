/*
 * Draws the plugin's ImGui window, which has two screens: a setup screen for editing a list of
 * retainer profiles and a dashboard that shows sync state, device pairing and a Sync Now action.
 * Profiles are edited as copies in profileDrafts and only reach RetainerProfileStore when the user
 * saves. Pairing state lives in the store; the window polls the pairing API from background tasks
 * and shows the outcome through pairingStatus. An inventory upload is started from the UI thread,
 * guarded by an interlocked flag, and finishes asynchronously with a two-minute timeout. The
 * staging helper and the support section are drawn on both screens and pull fresh snapshots from
 * the capture, inspector and verifier services.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Windowing;
using Dalamud.Game.Inventory;
using Soldavia.DalamudExporter.Api;
using Soldavia.DalamudExporter.Diagnostics;
using Soldavia.DalamudExporter.Export;
using Soldavia.DalamudExporter.Inventory;
using Soldavia.DalamudExporter.Retainers;

namespace Soldavia.DalamudExporter.Windows;

/// <summary>
/// Main panel window for the Dalamud inventory sync plugin.
/// Entry point UI for remote account sync; drives inventory capture and diagnostics.
/// </summary>
public class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Upper bound for retainer slots and for the number of drafts: InputInt edits are clamped to
    /// 1..8, and AddProfileDraft refuses a ninth draft.
    /// </summary>
    private const int MaxRetainerCount = 8;
    /// <summary>
    /// ImGui popup ID. The same string must be passed to OpenPopup and BeginPopupModal, because
    /// ImGui matches the two calls by ID.
    /// </summary>
    private const string UnsyncedWarningPopupId = "UnsyncedWarningPopup";
    private readonly InventoryReadCoordinator inventoryReadCoordinator;
    private readonly ExportService exportService;
    private readonly RetainerCaptureService retainerCaptureService;
    private readonly InventoryCapabilityVerifier capabilityVerifier;
    private readonly RetainerProfileStore retainerProfileStore;
    private readonly RetainerListInspector retainerListInspector;
    private readonly SoldaviaApiClient apiClient;

    /// <summary>
    /// The next three fields hold the latest diagnostic snapshots. They are refreshed on demand and
    /// only read while drawing.
    /// </summary>
    private InventoryReadResult? inventoryReadResult;
    private InventoryCapabilityReport? report;
    private RetainerListInspectionReport? retainerListReport;
    private string exportStatus = "Inventory sync is ready.";
    /// <summary>
    /// Kept as an int, not a bool, so Interlocked can switch it between 0 (idle) and 1 (running) in
    /// one atomic step.
    /// </summary>
    private int inventorySyncInProgress;
    /// <summary>
    /// Source for the two-minute sync timeout. It exists only while a sync runs and is disposed and
    /// cleared in RunInventorySyncAsync's finally block.
    /// </summary>
    private CancellationTokenSource? inventorySyncCancellation;
    private string pairingStatus = "This device is not paired yet.";
    private string pairingActionStatus = string.Empty;
    private string profileSetupStatus = string.Empty;
    private ScreenView currentScreen;
    /// <summary>
    /// Editable copies of the stored profiles. The setup screen changes these freely, and nothing
    /// reaches the store until Save Retainer Mapping succeeds.
    /// </summary>
    private readonly List<RetainerProfile> profileDrafts = [];
    /// <summary>
    /// One-frame request flag. The dashboard button sets it, and DrawUnsyncedWarningPopup turns it
    /// into an OpenPopup call at window level and then clears it.
    /// </summary>
    private bool openUnsyncedWarningPopup;
    /// <summary>
    /// MinValue makes the first automatic poll eligible at once, because any current time minus
    /// MinValue is well over five seconds.
    /// </summary>
    private DateTimeOffset lastPairingPollAtUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Starts as a completed task, so the first pairing check can launch. Later it holds the
    /// running check, which keeps at most one in flight.
    /// </summary>
    private Task pairingStatusCheck = Task.CompletedTask;
    /// <summary>
    /// Remembers which open retainer currentRetainerSyncStatus belongs to, so the message can be
    /// cleared when another retainer (or none) is open.
    /// </summary>
    private Guid? currentRetainerSyncProfileId;
    private string currentRetainerSyncStatus = string.Empty;

    public MainWindow(
        InventoryReadCoordinator inventoryReadCoordinator,
        ExportService exportService,
        RetainerCaptureService retainerCaptureService,
        InventoryCapabilityVerifier capabilityVerifier,
        RetainerProfileStore retainerProfileStore,
        RetainerListInspector retainerListInspector,
        SoldaviaApiClient apiClient)
        : base("Soldavia Inventory Sync")
    {
        SizeConstraints = new WindowSizeConstraints
        {
            MinimumSize = new Vector2(760, 560),
            MaximumSize = new Vector2(1400, 1400),
        };

        this.inventoryReadCoordinator = inventoryReadCoordinator;
        this.exportService = exportService;
        this.retainerCaptureService = retainerCaptureService;
        this.capabilityVerifier = capabilityVerifier;
        this.retainerProfileStore = retainerProfileStore;
        this.retainerListInspector = retainerListInspector;
        this.apiClient = apiClient;
        // The first run with no stored profiles opens on Setup. The Back to Dashboard button is
        // hidden there, so the user must save a mapping before reaching the dashboard.
        this.currentScreen = retainerProfileStore.HasProfiles() ? ScreenView.Dashboard : ScreenView.Setup;
        this.LoadProfileDrafts();
        // Captures all three diagnostic snapshots once, so the support section and the Ready
        // indicators have data on the first frame, before any refresh button is pressed.
        RefreshInventoryReadout();
        RefreshReport();
        RefreshRetainerListReport();
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Called every frame by the window system. It draws exactly one screen, then the modal, so an
    /// open popup stays drawn whichever screen is active.
    /// </summary>
    public override void Draw()
    {
        if (this.currentScreen == ScreenView.Setup)
        {
            DrawSetupScreen();
        }
        else
        {
            DrawDashboardScreen();
        }

        DrawUnsyncedWarningPopup();
    }

    /// <summary>
    /// The screen's buttons act on profileDrafts. Only Save writes to the store, and Back to
    /// Dashboard throws unsaved edits away by reloading the drafts.
    /// </summary>
    private void DrawSetupScreen()
    {
        ImGui.TextUnformatted("Retainer Setup");
        ImGui.Separator();
        ImGui.TextWrapped("Enter the retainer names exactly as you recognize them in FFXIV. This is a one-time setup and can be edited later.");
        ImGui.TextWrapped("Add only the retainers you use. Unused slots should not be configured.");
        ImGui.Spacing();

        if (ImGui.Button("Add Retainer"))
        {
            AddProfileDraft();
        }

        ImGui.Spacing();
        DrawProfileDraftEditor();

        ImGui.Spacing();
        if (ImGui.Button("Save Retainer Mapping"))
        {
            // The store validates the whole draft list. Its message is shown whether or not the
            // save succeeded, and only a successful save leaves the setup screen.
            var result = this.retainerProfileStore.SaveProfiles(this.profileDrafts);
            profileSetupStatus = result.Message;
            if (result.Succeeded)
            {
                this.currentScreen = ScreenView.Dashboard;
            }
        }

        // Shown only once a saved mapping exists. LoadProfileDrafts then resets the drafts to the
        // stored values, so abandoned edits do not resurface on the next visit.
        if (this.retainerProfileStore.HasProfiles())
        {
            ImGui.SameLine();
            if (ImGui.Button("Back to Dashboard"))
            {
                this.currentScreen = ScreenView.Dashboard;
                LoadProfileDrafts();
            }
        }

        ImGui.Spacing();
        if (!string.IsNullOrWhiteSpace(profileSetupStatus))
        {
            ImGui.TextWrapped(profileSetupStatus);
        }

        ImGui.Spacing();
        DrawDeveloperDiagnosticsSection();
        ImGui.Spacing();
        DrawCurrentRetainerSyncSection();
    }

    /// <summary>
    /// Rebuilds its lists from the store and the capture session every frame, so counts and
    /// statuses follow staging without any explicit refresh.
    /// </summary>
    private void DrawDashboardScreen()
    {
        ImGui.TextUnformatted("Inventory Sync Dashboard");
        ImGui.Separator();

        var profilesAll = this.retainerProfileStore.GetProfiles();
        // Counts only active profiles whose name differs from the "Retainer N" placeholder. The
        // same filter appears in GetUnsyncedActiveProfiles and DrawCurrentRetainerSyncSection, so
        // the three views agree on which retainers exist.
        var activeProfiles = profilesAll
            .Where(profile => profile.IsActive)
            .Where(profile => IsConfiguredDisplayName(profile))
            .OrderBy(profile => profile.ExportIndex)
            .ToArray();

        var activeCount = activeProfiles.Length;
        var syncedCount = activeProfiles.Count(profile => retainerCaptureService.Session.IsProfileSynced(profile.ProfileId));

        ImGui.TextWrapped($"Character Inventory: {(IsCharacterInventoryReady() ? "Ready" : "Not ready")}");
        ImGui.TextWrapped($"Saddlebag: {(IsSaddlebagReady() ? "Ready" : "Not ready")}");
        ImGui.TextWrapped($"Retainers synced this session: {syncedCount} of {activeCount}");
        DrawPairingSection();

        ImGui.Spacing();
        if (ImGui.Button("Edit Retainer Profiles"))
        {
            this.currentScreen = ScreenView.Setup;
            // Reloads the drafts from the store so the editor starts from saved values, not from
            // leftovers of an earlier abandoned edit.
            LoadProfileDrafts();
        }

        ImGui.Spacing();
        ImGui.TextWrapped("Open a retainer in-game to use the contextual Stage Retainer helper.");
        if (this.retainerCaptureService.IsPendingCaptureResolvingPages)
        {
            ImGui.TextWrapped(this.retainerCaptureService.PendingCaptureStatus);
        }

        if (!string.IsNullOrWhiteSpace(exportStatus))
        {
            ImGui.TextWrapped(exportStatus);
        }

        ImGui.Spacing();
        DrawRetainerStatusTable(activeProfiles);

        ImGui.Spacing();
        // With every counted retainer already staged this session, the sync starts at once.
        // Otherwise the modal lists the missing ones and asks for confirmation first.
        if (ImGui.Button("Sync Now"))
        {
            if (HasUnsyncedActiveProfiles(activeProfiles))
            {
                this.openUnsyncedWarningPopup = true;
            }
            else
            {
                ExecuteInventorySync();
            }
        }

        ImGui.Spacing();
        DrawDeveloperDiagnosticsSection();
        ImGui.Spacing();
        DrawCurrentRetainerSyncSection();
    }

    /// <summary>
    /// Picks one of three states from the stored pairing data: pending code, paired device, or not
    /// paired. While a code is pending and unexpired it also launches throttled background status
    /// polls.
    /// </summary>
    private void DrawPairingSection()
    {
        var pairingState = this.retainerProfileStore.GetPairingState();
        ImGui.TextUnformatted("Device Pairing");
        ImGui.Separator();
        if (pairingState.HasPendingPairing)
        {
            ImGui.TextWrapped("Status: Waiting for pairing completion");
            ImGui.TextDisabled($"Pairing code: {pairingState.PendingPairingCode}");
            if (!string.IsNullOrWhiteSpace(pairingState.PendingPairingCode))
            {
                if (ImGui.Button("Copy Pairing Code"))
                {
                    ImGui.SetClipboardText(pairingState.PendingPairingCode);
                    this.pairingActionStatus = "Pairing code copied to clipboard.";
                }
            }
            ImGui.SameLine();
            // The button is evaluated first, so it is still drawn while a check is running. The
            // click is simply ignored until pairingStatusCheck has completed.
            if (ImGui.Button("Check Pairing Status") && this.pairingStatusCheck.IsCompleted)
            {
                // A manual check skips the five-second throttle inside RefreshPairingStatus but
                // still waits for any previous check to finish.
                this.pairingStatusCheck = Task.Run(() => RefreshPairingStatus(manual: true));
            }
            ImGui.TextDisabled($"Pairing expires: {pairingState.PendingPairingExpiresAtUtc}");
            if (pairingState.HasPendingPairingExpired())
            {
                ImGui.TextWrapped("This pairing code is expired. Reset pairing state and request a new code from the website.");
            }
        }
        else if (pairingState.HasDeviceToken)
        {
            ImGui.TextWrapped("Status: Paired");
            if (!string.IsNullOrWhiteSpace(pairingState.PluginSessionId))
            {
                ImGui.TextDisabled($"Session: {pairingState.PluginSessionId}");
            }
            if (!string.IsNullOrWhiteSpace(pairingState.PluginDeviceId))
            {
                ImGui.TextDisabled($"Device: {pairingState.PluginDeviceId}");
            }
            // Timestamps are stored as strings. Round-trip parsing keeps their offset, and a value
            // that fails to parse is left out of the display.
            if (!string.IsNullOrWhiteSpace(pairingState.LastSuccessfulAuthAtUtc) &&
                DateTimeOffset.TryParse(
                    pairingState.LastSuccessfulAuthAtUtc,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var lastAuthAt))
            {
                ImGui.TextDisabled($"Last auth: {lastAuthAt.ToLocalTime():g}");
            }
            if (!string.IsNullOrWhiteSpace(pairingState.LastSuccessfulSyncAtUtc) &&
                DateTimeOffset.TryParse(
                    pairingState.LastSuccessfulSyncAtUtc,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var lastSyncAt))
            {
                ImGui.TextDisabled($"Last sync: {lastSyncAt.ToLocalTime():g}");
            }
        }
        else
        {
            ImGui.TextWrapped("Status: Not paired");
        }

        // The reset button appears whenever any local pairing data remains, including a leftover
        // session or device id without a token.
        if (pairingState.HasPendingPairing || pairingState.HasDeviceToken || !string.IsNullOrWhiteSpace(pairingState.PluginSessionId) || !string.IsNullOrWhiteSpace(pairingState.PluginDeviceId))
        {
            if (ImGui.Button("Reset Pairing State"))
            {
                this.retainerProfileStore.ResetPairingState();
                this.pairingActionStatus = "Local pairing state cleared. Request a new code from the website to create a fresh device id.";
                this.pairingStatus = this.pairingActionStatus;
            }
        }

        if (!string.IsNullOrWhiteSpace(pairingState.LastAuthErrorMessage))
        {
            ImGui.TextWrapped(pairingState.LastAuthErrorMessage);
        }
        if (!string.IsNullOrWhiteSpace(pairingActionStatus))
        {
            ImGui.TextWrapped(pairingActionStatus);
        }
        if (!string.IsNullOrWhiteSpace(pairingStatus))
        {
            ImGui.TextWrapped(pairingStatus);
        }

        if (ImGui.Button("Request Pairing Code"))
        {
            RequestPairingCode();
        }

        // Only a pending pairing with an id can be polled, because RefreshPairingStatus needs
        // PendingPairingId to query the API.
        if (pairingState.HasPendingPairing && !string.IsNullOrWhiteSpace(pairingState.PendingPairingId))
        {
            if (!string.IsNullOrWhiteSpace(pairingState.PendingPairingExpiresAtUtc) &&
                DateTimeOffset.TryParse(
                    pairingState.PendingPairingExpiresAtUtc,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind,
                    out var expiresAt))
            {
                // An expired code stops the method before it polls. If the stored expiry text does
                // not parse, the code is treated as not expired and polling continues.
                if (expiresAt <= DateTimeOffset.UtcNow)
                {
                    this.pairingStatus = "Pairing code expired. Request a new pairing code.";
                    return;
                }
            }

            // Polls at most once every five seconds while a code is pending. This method runs
            // every frame, so without the throttle the status endpoint would be called at frame
            // rate. The check runs off the frame, one at a time, so a slow service does not
            // freeze the game.
            if (this.pairingStatusCheck.IsCompleted && DateTimeOffset.UtcNow - this.lastPairingPollAtUtc >= TimeSpan.FromSeconds(5))
            {
                this.pairingStatusCheck = Task.Run(() => RefreshPairingStatus(manual: false));
            }
        }
    }

    /// <summary>
    /// Runs directly in the button handler, not through Task.Run. It refuses while an unexpired
    /// code is pending, and clears an expired one before asking the API for a new code.
    /// </summary>
    private void RequestPairingCode()
    {
        try
        {
            var pairingState = this.retainerProfileStore.GetPairingState();
            if (pairingState.HasPendingPairing && !pairingState.HasPendingPairingExpired())
            {
                this.pairingActionStatus = "A pairing request is already pending. Check status or reset pairing.";
                return;
            }

            if (pairingState.HasPendingPairingExpired())
            {
                this.retainerProfileStore.ClearPendingPairing();
            }

            // The store returns the same id on repeated calls or makes a new one. Reset Pairing
            // State clears it, so the next request gets a fresh device id.
            var pairingRequestDeviceId = this.retainerProfileStore.GetOrCreatePairingRequestDeviceId();
            var response = this.apiClient.RequestPairingCode(pairingRequestDeviceId);
            this.retainerProfileStore.SetPendingPairing(response.PairingId, response.PairingCode, response.ExpiresAt);
            this.pairingActionStatus = string.Empty;
            this.pairingStatus = $"Pairing code {response.PairingCode} is ready. Enter it on soldavia.example.";
            // Starts the poll clock now, so the first automatic status poll comes five seconds
            // after the code is issued rather than on the next frame.
            this.lastPairingPollAtUtc = DateTimeOffset.UtcNow;
        }
        catch (Exception ex)
        {
            // Any failure leaves the stored state unchanged, so the user can simply press the
            // button again.
            var detail = DescribePairingRequestFailure(ex);
            this.pairingStatus = $"Pairing request failed: {detail}";
            Plugin.Log.Error(ex, "[Pairing] Pairing request failed: {Detail}", detail);
        }
    }

    /// <summary>
    /// Runs on a thread-pool task. It returns early when nothing is pending. A successful, paired
    /// answer stores the device token and moves the window to the paired state, and any error
    /// becomes a status message instead of an unhandled exception.
    /// </summary>
    private void RefreshPairingStatus(bool manual)
    {
        var pairingState = this.retainerProfileStore.GetPairingState();
        if (!pairingState.HasPendingPairing || string.IsNullOrWhiteSpace(pairingState.PendingPairingId))
        {
            this.pairingStatus = "No pending pairing code to check. Request a new pairing code from the plugin.";
            return;
        }

        // Automatic polls re-check the interval here as well as in the caller. A manual check
        // always proceeds and resets the clock.
        if (!manual && DateTimeOffset.UtcNow - this.lastPairingPollAtUtc < TimeSpan.FromSeconds(5))
        {
            return;
        }

        // The timestamp is set before the request, so a failing or slow call still counts as a
        // poll and delays the next automatic one by five seconds.
        this.lastPairingPollAtUtc = DateTimeOffset.UtcNow;
        this.pairingActionStatus = string.Empty;
        this.pairingStatus = "Checking pairing status...";

        try
        {
            var status = this.apiClient.GetPairingStatus(pairingState.PendingPairingId);
            if (!status.Paired)
            {
                this.pairingStatus = "Pairing is still pending. Complete it on the website, then check again.";
                return;
            }

            // A completed pairing without a token cannot authenticate. The pending code is
            // cleared, which stops further polling, and the failure is recorded in the store.
            if (string.IsNullOrWhiteSpace(status.DeviceToken))
            {
                this.retainerProfileStore.ClearPendingPairing();
                this.retainerProfileStore.MarkAuthFailure("Pairing completed, but the device token was already claimed or is missing.");
                this.pairingStatus = "Pairing completed, but the device token was already claimed or is missing. Request a new pairing code.";
                return;
            }

            var pluginSessionId = status.PluginSessionId;
            string? pluginDeviceId = null;
            string? diagnosticsFailure = null;

            // The lookup is nested in its own try, so if it fails the token from the status call
            // is still stored. Only the session and device ids may be missing.
            try
            {
                // Internal verification diagnostic only. This keeps setup self-diagnosing without expanding user UI.
                var authContext = this.apiClient.GetPluginAuthMe(status.DeviceToken);
                pluginSessionId = authContext.PluginSessionId;
                pluginDeviceId = authContext.PluginDeviceId;
            }
            catch (SoldaviaApiException ex)
            {
                diagnosticsFailure = DescribeAuthLookupFailure(ex);
            }
            catch (HttpRequestException ex)
            {
                diagnosticsFailure = $"Diagnostics lookup failed: {ex.Message}";
            }
            catch (InvalidOperationException ex)
            {
                diagnosticsFailure = $"Diagnostics lookup returned an unexpected response: {ex.Message}";
            }

            // The session id comes from the lookup when it succeeded, else from the status
            // response, else an empty string. For example, a failed lookup with status session
            // "s1" stores "s1".
            this.retainerProfileStore.SetPairedDevice(
                pluginSessionId ?? status.PluginSessionId ?? string.Empty,
                pluginDeviceId,
                status.DeviceToken,
                pairingState.PendingPairingId,
                pairingState.PendingPairingCode,
                pairingState.PendingPairingExpiresAtUtc);

            this.pairingStatus = diagnosticsFailure is null
                ? "Paired successfully. Device token stored locally and the plugin is connected."
                : $"Paired successfully. Device token stored locally, but {diagnosticsFailure}";
        }
        catch (SoldaviaApiException ex)
        {
            // Not Found and Gone mean the code can no longer complete. Clearing it stops
            // DrawPairingSection from polling it again. Other API errors keep the code pending.
            if (ex.StatusCode == HttpStatusCode.NotFound || ex.StatusCode == HttpStatusCode.Gone)
            {
                this.retainerProfileStore.ClearPendingPairing();
            }

            this.pairingStatus = DescribePairingStatusFailure(ex);
        }
        catch (HttpRequestException ex)
        {
            this.pairingStatus = $"Pairing status check failed because the API could not be reached: {ex.Message}";
        }
        catch (InvalidOperationException ex)
        {
            this.pairingStatus = $"Pairing status check failed because the API returned an unexpected response: {ex.Message}";
        }
        catch (Exception ex)
        {
            this.pairingStatus = $"Pairing status check failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Returns a lowercase clause because RefreshPairingStatus appends it after "but ". An API code
    /// "X" with status 500 gives "the diagnostics lookup failed with X (500)".
    /// </summary>
    private static string DescribeAuthLookupFailure(SoldaviaApiException error)
    {
        return error.Code switch
        {
            "PAIRING_CODE_NOT_FOUND" => "the stored token lookup returned not found",
            "PAIRING_CODE_EXPIRED" => "the stored token lookup reported the pairing as expired",
            _ => $"the diagnostics lookup failed with {error.Code} ({(int)error.StatusCode})",
        };
    }

    /// <summary>
    /// Maps known API error codes to user guidance. For any other code the numeric HTTP status and
    /// the exception message are shown as they are.
    /// </summary>
    private static string DescribePairingStatusFailure(SoldaviaApiException error)
    {
        return error.Code switch
        {
            "PAIRING_CODE_NOT_FOUND" => "Pairing code was not found. Request a new pairing code from the plugin.",
            "PAIRING_CODE_EXPIRED" => "Pairing code expired. Request a new pairing code from the plugin.",
            "PAIRING_CODE_CONFLICT" => "Pairing code has already been consumed. Request a new pairing code from the plugin.",
            _ => $"Pairing status check failed: API returned {error.Code} ({(int)error.StatusCode}) - {error.Message}",
        };
    }

    /// <summary>
    /// Prefers the API's own message. An API error with an empty message falls back to its status,
    /// for example "HTTP 503 (ServiceUnavailable)", and an empty message on any other exception
    /// gives "Unknown error".
    /// </summary>
    private static string DescribePairingRequestFailure(Exception error)
    {
        if (error is SoldaviaApiException apiError)
        {
            if (!string.IsNullOrWhiteSpace(apiError.Message))
            {
                return apiError.Message;
            }

            return $"HTTP {(int)apiError.StatusCode} ({apiError.StatusCode})";
        }

        if (!string.IsNullOrWhiteSpace(error.Message))
        {
            return error.Message;
        }

        return "Unknown error";
    }

    /// <summary>
    /// Edits the draft objects in place. PushID with the loop index keeps the identically labelled
    /// widgets of each row distinct in ImGui.
    /// </summary>
    private void DrawProfileDraftEditor()
    {
        if (profileDrafts.Count == 0)
        {
            ImGui.TextWrapped("No retainers configured yet. Click Add Retainer to begin.");
            return;
        }

        for (var i = 0; i < profileDrafts.Count; i++)
        {
            var profile = profileDrafts[i];
            ImGui.PushID(i);
            ImGui.Separator();
            ImGui.TextUnformatted(profile.FriendlyName);
            ImGui.TextDisabled($"Retainer Slot {profile.ExportIndex}");

            var name = profile.FriendlyName;
            // ImGui works on a local copy that it changes through ref. The draft is updated only
            // when InputText reports an edit, and input is capped at 64 bytes.
            if (ImGui.InputText("Display Name", ref name, 64))
            {
                profile.FriendlyName = name;
            }

            var index = profile.ExportIndex;
            if (ImGui.InputInt("Retainer Slot", ref index))
            {
                // Typed values are clamped, so 0 becomes 1 and 12 becomes 8. Two drafts can still
                // share a slot, and that is left to SaveProfiles to judge.
                profile.ExportIndex = Math.Clamp(index, 1, MaxRetainerCount);
            }

            var isActive = profile.IsActive;
            if (ImGui.Checkbox("Active", ref isActive))
            {
                profile.IsActive = isActive;
            }

            if (profile.IsActive)
            {
                ImGui.TextDisabled("Display name is required for active slots.");
            }

            if (ImGui.Button("Remove Retainer"))
            {
                // Removing shifts the later items, so the loop returns at once after popping the
                // ID, which keeps the ID stack balanced. The remaining rows are drawn on the next
                // frame.
                profileDrafts.RemoveAt(i);
                ImGui.PopID();
                return;
            }

            ImGui.PopID();
        }
    }

    /// <summary>
    /// Takes the already filtered and ordered list from the dashboard. Session fields show this
    /// session's captures, and the stored last-sync label shows the most recent persisted sync.
    /// </summary>
    private void DrawRetainerStatusTable(IReadOnlyList<RetainerProfile> profiles)
    {
        if (profiles.Count == 0)
        {
            ImGui.TextWrapped("No active retainer display names configured. Use Edit Retainer Profiles to add retainers.");
            return;
        }

        ImGui.TextUnformatted("Retainer Status");
        ImGui.Separator();
        foreach (var profile in profiles)
        {
            // The profile GUID makes a stable ImGui ID, so rows keep their identity when the list
            // order changes.
            ImGui.PushID(profile.ProfileId.ToString());
            var synced = retainerCaptureService.Session.IsProfileSynced(profile.ProfileId);
            var stackCount = retainerCaptureService.Session.GetCapturedStackCount(profile.ProfileId);
            var capturedAt = retainerCaptureService.Session.GetCapturedAt(profile.ProfileId);
            // Capture time is shown as 24-hour local HH:mm. An uncaptured profile gets an empty
            // time, which is only used when the profile counts as synced.
            var capturedTime = capturedAt.HasValue
                ? capturedAt.Value.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture)
                : string.Empty;
            var status = synced
                ? $"Synced {capturedTime} - {stackCount} stacks"
                : "Not synced";

            ImGui.TextWrapped($"{profile.FriendlyName} - {status}");
            ImGui.TextDisabled($"Retainer Slot {profile.ExportIndex}");

            var lastSyncLabel = ResolveLastSyncLabel(profile);
            if (!string.IsNullOrWhiteSpace(lastSyncLabel))
            {
                ImGui.TextDisabled(lastSyncLabel);
            }

            ImGui.Spacing();
            ImGui.PopID();
        }
    }

    /// <summary>
    /// OpenPopup has to run inside this window's ID scope, so the request flag is consumed here
    /// rather than in the button handler. The modal rebuilds its unsynced list each frame while
    /// open.
    /// </summary>
    private void DrawUnsyncedWarningPopup()
    {
        if (openUnsyncedWarningPopup)
        {
            ImGui.OpenPopup(UnsyncedWarningPopupId);
            openUnsyncedWarningPopup = false;
        }

        if (!ImGui.BeginPopupModal(UnsyncedWarningPopupId, ImGuiWindowFlags.AlwaysAutoResize))
        {
            return;
        }

        var profiles = retainerProfileStore.GetProfiles();
        var unsyncedProfiles = GetUnsyncedActiveProfiles(profiles);
        ImGui.TextWrapped("Some active retainers are not synced in this session.");
        ImGui.Spacing();
        foreach (var profile in unsyncedProfiles)
        {
            ImGui.BulletText(profile.FriendlyName);
            ImGui.TextDisabled($"Retainer Slot {profile.ExportIndex}");
        }

        ImGui.Spacing();
        if (ImGui.Button("Cancel"))
        {
            ImGui.CloseCurrentPopup();
        }

        ImGui.SameLine();
        if (ImGui.Button("Continue Sync Anyway"))
        {
            // The sync starts before the popup closes. The sync's own guard reports "already
            // running" if a sync is in progress.
            ExecuteInventorySync();
            ImGui.CloseCurrentPopup();
        }

        ImGui.EndPopup();
    }

    /// <summary>
    /// Must be called on the UI thread. The compare-exchange sets the flag from 0 to 1 only when it
    /// was 0, so a second click during a sync just updates the status message.
    /// </summary>
    private void ExecuteInventorySync()
    {
        if (Interlocked.CompareExchange(ref inventorySyncInProgress, 1, 0) != 0)
        {
            exportStatus = "Inventory sync is already running.";
            return;
        }

        var startedAt = Stopwatch.GetTimestamp();
        // The two-minute token cancels the export. The cancellation surfaces as
        // OperationCanceledException and is reported as a timeout.
        this.inventorySyncCancellation = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        this.exportStatus = "Sync started.";
        Plugin.ChatGui.Print("Sync started.");
        Plugin.ChatGui.Print("Uploading inventory...");
        // Deliberately not awaited. The frame returns at once, and RunInventorySyncAsync records
        // its own result and resets the flag.
        _ = RunInventorySyncAsync(startedAt, this.inventorySyncCancellation.Token);
    }

    /// <summary>
    /// Runs the export on the thread pool and reports elapsed time for success, failure, timeout
    /// and exceptions. The finally block always clears the flag, so a crashed sync cannot block
    /// later ones.
    /// </summary>
    private async Task RunInventorySyncAsync(long startedAtTimestamp, CancellationToken cancellationToken)
    {
        try
        {
            // Passing the token to Task.Run as well means a token that has already expired cancels
            // the sync before the export begins.
            var result = await Task.Run(() => exportService.ExportInventoryAsync(cancellationToken), cancellationToken);
            var elapsed = Stopwatch.GetElapsedTime(startedAtTimestamp);
            exportStatus = result.Message;

            if (result.Succeeded)
            {
                Plugin.ChatGui.Print($"Inventory sync completed in {elapsed.TotalSeconds:F1}s: {result.Message}");
            }
            else
            {
                Plugin.ChatGui.PrintError($"Inventory sync failed in {elapsed.TotalSeconds:F1}s: {result.Message}");
            }

            // Refreshes the diagnostic readout only after an export that returned a result,
            // whether it succeeded or not. The timeout and exception paths keep the old readout.
            RefreshInventoryReadout();
        }
        catch (OperationCanceledException)
        {
            var elapsed = Stopwatch.GetElapsedTime(startedAtTimestamp);
            this.exportStatus = $"Inventory sync timed out after {elapsed.TotalSeconds:F1}s.";
            Plugin.ChatGui.PrintError(this.exportStatus);
        }
        catch (Exception ex)
        {
            var elapsed = Stopwatch.GetElapsedTime(startedAtTimestamp);
            exportStatus = $"Inventory sync failed after {elapsed.TotalSeconds:F1}s: {ex.Message}";
            Plugin.ChatGui.PrintError(exportStatus);
        }
        finally
        {
            this.inventorySyncCancellation?.Dispose();
            this.inventorySyncCancellation = null;
            Interlocked.Exchange(ref inventorySyncInProgress, 0);
        }
    }

    /// <summary>
    /// Appends a draft in the lowest free slot and names it with the "Retainer N" placeholder.
    /// Drafts with that name are left out of the dashboard until the user gives them a real name.
    /// </summary>
    private void AddProfileDraft()
    {
        if (profileDrafts.Count >= MaxRetainerCount)
        {
            profileSetupStatus = $"Maximum of {MaxRetainerCount} retainers reached.";
            return;
        }

        var usedIndices = new HashSet<int>(profileDrafts.Select(profile => profile.ExportIndex));
        var nextIndex = 1;
        // Scans upward from 1 past used slots. With slots {1, 2, 4} taken, nextIndex ends at 3.
        while (usedIndices.Contains(nextIndex) && nextIndex <= MaxRetainerCount)
        {
            nextIndex++;
        }
        if (nextIndex > MaxRetainerCount)
        {
            profileSetupStatus = $"All retainer slots 1-{MaxRetainerCount} are already in use.";
            return;
        }

        profileDrafts.Add(new RetainerProfile
        {
            ProfileId = Guid.NewGuid(),
            FriendlyName = $"Retainer {nextIndex}",
            ExportIndex = nextIndex,
            IsActive = true,
            SortOrder = profileDrafts.Count,
        });
        profileSetupStatus = string.Empty;
    }

    /// <summary>
    /// Clears the status text and replaces the drafts with new objects built from the stored
    /// fields, so edits change only the copies until Save.
    /// </summary>
    private void LoadProfileDrafts()
    {
        profileSetupStatus = string.Empty;
        profileDrafts.Clear();
        profileDrafts.AddRange(
            this.retainerProfileStore.GetProfiles().Select(
                profile => new RetainerProfile
                {
                    ProfileId = profile.ProfileId,
                    FriendlyName = profile.FriendlyName,
                    ExportIndex = profile.ExportIndex,
                    IsActive = profile.IsActive,
                    SortOrder = profile.SortOrder,
                    Marker = profile.Marker,
                    LastSyncedAtUtc = profile.LastSyncedAtUtc,
                    LastCapturedStackCount = profile.LastCapturedStackCount,
                }));
    }

    private bool HasUnsyncedActiveProfiles(IReadOnlyList<RetainerProfile> profiles)
    {
        return GetUnsyncedActiveProfiles(profiles).Count > 0;
    }

    private IReadOnlyList<RetainerProfile> GetUnsyncedActiveProfiles(IReadOnlyList<RetainerProfile> profiles)
    {
        return profiles
            .Where(profile => profile.IsActive)
            .Where(profile => IsConfiguredDisplayName(profile))
            .Where(profile => !retainerCaptureService.Session.IsProfileSynced(profile.ProfileId))
            .OrderBy(profile => profile.ExportIndex)
            .ToArray();
    }

    /// <summary>
    /// Treats an empty name, or the slot's own placeholder, as unconfigured. At slot 3, " retainer
    /// 3 " is unconfigured once trimmed and compared case-insensitively, while "Retainer 3" at slot
    /// 4 counts as configured.
    /// </summary>
    private static bool IsConfiguredDisplayName(RetainerProfile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.FriendlyName))
        {
            return false;
        }

        return !string.Equals(profile.FriendlyName.Trim(), $"Retainer {profile.ExportIndex}", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns an empty string when the stored timestamp is missing or does not parse, and the
    /// caller then draws no label.
    /// </summary>
    private static string ResolveLastSyncLabel(RetainerProfile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.LastSyncedAtUtc))
        {
            return string.Empty;
        }

        if (!DateTimeOffset.TryParse(
                profile.LastSyncedAtUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var parsed))
        {
            return string.Empty;
        }

        return $"Last synced: {parsed.ToLocalTime():g} ({profile.LastCapturedStackCount} stacks)";
    }

    /// <summary>
    /// Collapsed by default. Everything below the header runs only while it is expanded, and each
    /// report is drawn only if its snapshot is not null.
    /// </summary>
    private void DrawDeveloperDiagnosticsSection()
    {
        if (!ImGui.CollapsingHeader("Support & Troubleshooting"))
        {
            return;
        }

        ImGui.TextWrapped("Support details for troubleshooting inventory sync, capability checks, and retainer detection.");
        ImGui.Spacing();
        if (ImGui.Button("Refresh Inventory Readout"))
        {
            RefreshInventoryReadout();
        }
        ImGui.SameLine();
        if (ImGui.Button("Refresh Capability Verification"))
        {
            RefreshReport();
        }
        ImGui.SameLine();
        if (ImGui.Button("Refresh Retainer List Inspector"))
        {
            RefreshRetainerListReport();
        }
        ImGui.SameLine();
        if (ImGui.Button("Export Inventory JSON"))
        {
            // Runs synchronously in the frame, unlike Sync Now, and shares exportStatus with the
            // sync so the dashboard shows whichever ran last.
            var result = exportService.ExportInventoryJson();
            exportStatus = result.Message;
            if (result.Succeeded)
            {
                Plugin.ChatGui.Print(result.Message);
            }
            else
            {
                Plugin.ChatGui.PrintError(result.Message);
            }
        }

        ImGui.Spacing();
        if (inventoryReadResult is not null)
        {
            DrawInventoryReadout(inventoryReadResult);
        }

        ImGui.Spacing();
        if (report is not null)
        {
            DrawCapabilityReport(report);
        }

        ImGui.Spacing();
        if (retainerListReport is not null)
        {
            DrawRetainerListReport(retainerListReport);
        }
    }

    /// <summary>
    /// Every frame, asks the inspector which active profile matches the open retainer menu. A match
    /// enables the Stage button, which hands that profile to the capture service.
    /// </summary>
    private void DrawCurrentRetainerSyncSection()
    {
        var activeProfiles = this.retainerProfileStore.GetProfiles()
            .Where(profile => profile.IsActive)
            .Where(profile => IsConfiguredDisplayName(profile))
            .OrderBy(profile => profile.ExportIndex)
            .ToArray();
        var resolutionSnapshot = this.retainerListInspector.CaptureRetainerResolutionDebugSnapshot(activeProfiles);
        // The resolver's slot index and name must both match a listed profile, with the name
        // trimmed and compared case-insensitively, or no retainer counts as open.
        var openRetainer = resolutionSnapshot.HasResolvedProfile
            ? activeProfiles.FirstOrDefault(candidate =>
                candidate.ExportIndex == resolutionSnapshot.ResolvedProfileIndex &&
                string.Equals(candidate.FriendlyName?.Trim(), resolutionSnapshot.ResolvedProfileName, StringComparison.OrdinalIgnoreCase))
            : null;

        // When the open retainer changes, the previous stage message is dropped, so it never
        // appears next to a different retainer.
        if (currentRetainerSyncProfileId != openRetainer?.ProfileId)
        {
            currentRetainerSyncProfileId = openRetainer?.ProfileId;
            currentRetainerSyncStatus = string.Empty;
        }

        ImGui.Separator();
        // A size of (0, 0) lets the child fill the remaining region. BeginChild must always be
        // paired with the EndChild at the end.
        ImGui.BeginChild("CurrentRetainerSyncSection", new Vector2(0, 0), border: true);
        ImGui.TextUnformatted("Current Retainer Sync");
        ImGui.TextWrapped("Open a retainer in-game, stage it here, then use Sync Now to upload the latest inventory snapshot.");
        if (!resolutionSnapshot.HasResolvedProfile)
        {
            ImGui.TextDisabled("No matching retainer is currently open.");
        }
        else if (openRetainer is not null)
        {
            ImGui.TextDisabled($"Current retainer: {openRetainer.FriendlyName} (Slot {openRetainer.ExportIndex})");
        }
        if (!string.IsNullOrWhiteSpace(currentRetainerSyncStatus))
        {
            ImGui.TextWrapped(currentRetainerSyncStatus);
        }

        ImGui.Spacing();
        ImGui.Separator();
        ImGui.Spacing();

        // Captured once, before the button, so BeginDisabled and EndDisabled stay paired even if
        // the click changes state during this frame.
        var stageEnabled = openRetainer is not null;
        if (!stageEnabled)
        {
            ImGui.BeginDisabled();
        }

        if (ImGui.Button("Stage Retainer"))
        {
            if (openRetainer is null)
            {
                currentRetainerSyncStatus = string.IsNullOrWhiteSpace(resolutionSnapshot.ResolverSummary)
                    ? "Soldavia cannot stage: current retainer profile could not be resolved from the open SelectString menu."
                    : $"Soldavia cannot stage: {resolutionSnapshot.ResolverSummary}";
            }
            else
            {
                try
                {
                    currentRetainerSyncStatus = "Staging current retainer...";
                    // Any exception from the capture service is caught below and shown in the
                    // section, so a failed stage does not break the frame.
                    var result = this.retainerCaptureService.SyncOpenRetainerToProfile(openRetainer);
                    currentRetainerSyncStatus = result.Succeeded
                        ? result.Message
                        : $"Soldavia stage failed: {result.Message}";
                }
                catch (Exception ex)
                {
                    currentRetainerSyncStatus = $"Soldavia stage failed: {ex.Message}";
                }
            }
        }

        if (!stageEnabled)
        {
            ImGui.EndDisabled();
        }

        ImGui.SameLine();
        // Width -1 stretches the button to the end of the row. This button calls the sync directly
        // and skips the unsynced-retainer warning that the dashboard's button shows.
        if (ImGui.Button("Sync Now", new Vector2(-1, 0)))
        {
            ExecuteInventorySync();
        }

        ImGui.EndChild();
    }

    private void RefreshInventoryReadout()
    {
        this.inventoryReadResult = this.inventoryReadCoordinator.CaptureReadout();
    }

    private void RefreshReport()
    {
        this.report = this.capabilityVerifier.CaptureReport();
    }

    private void RefreshRetainerListReport()
    {
        this.retainerListReport = this.retainerListInspector.CaptureReport();
    }

    /// <summary>
    /// Both Ready indicators only report whether a readout snapshot exists. They do not look at the
    /// containers it holds.
    /// </summary>
    private bool IsCharacterInventoryReady()
    {
        return this.inventoryReadResult is not null;
    }

    private bool IsSaddlebagReady()
    {
        return this.inventoryReadResult is not null;
    }

    private static void DrawInventoryReadout(InventoryReadResult readout)
    {
        ImGui.TextWrapped($"Last refreshed: {readout.CapturedAt:O}");
        DrawContainerGroup("Character Inventory Containers", readout.CharacterInventory);
        DrawContainerGroup("Saddlebag Containers", readout.Saddlebag);
    }

    /// <summary>
    /// Headers open by default. Each container lists its slot counts, then one bullet per stack or
    /// a note that it has none.
    /// </summary>
    private static void DrawContainerGroup(string header, IReadOnlyList<InventoryContainerReadout> containers)
    {
        if (!ImGui.CollapsingHeader(header, ImGuiTreeNodeFlags.DefaultOpen))
        {
            return;
        }

        foreach (var container in containers)
        {
            ImGui.TextWrapped($"{container.ContainerType} (ID {container.ContainerId}): slots={container.SlotCount}, occupied={container.OccupiedSlotCount}.");
            if (container.Stacks.Count == 0)
            {
                ImGui.TextDisabled("No visible stacks in this container.");
            }
            else
            {
                foreach (var stack in container.Stacks)
                {
                    ImGui.BulletText(
                        $"slot {stack.InventorySlot}: itemId={stack.ItemId}, baseItemId={stack.BaseItemId}, quantity={stack.Quantity}, hq={(stack.IsHq ? "yes" : "no")}");
                }
            }

            ImGui.Spacing();
        }
    }

    private static void DrawCapabilityReport(InventoryCapabilityReport capabilityReport)
    {
        ImGui.TextWrapped($"HQ/NQ detection: {(capabilityReport.HqNqDetection.IsSupported ? "Supported" : "Not supported")} - {capabilityReport.HqNqDetection.SupportDetail}");
        ImGui.TextWrapped($"Stable retainerIndex: {(capabilityReport.RetainerIndexCapability.IsResolvable ? "Resolvable" : "Not resolved")} - {capabilityReport.RetainerIndexCapability.Detail}");
        ImGui.Spacing();

        DrawCapabilityContainerGroup("Character Inventory Capability", capabilityReport.CharacterInventoryContainers);
        DrawCapabilityContainerGroup("Saddlebag Capability", capabilityReport.SaddlebagContainers);
        DrawCapabilityContainerGroup("Retainer Capability (unsupported/uncertain)", capabilityReport.RetainerContainers);
    }

    /// <summary>
    /// Same layout as DrawContainerGroup but with capability flags. The availability note is shown
    /// only when it is not blank.
    /// </summary>
    private static void DrawCapabilityContainerGroup(string header, IReadOnlyList<ContainerCapabilityObservation> containers)
    {
        if (!ImGui.CollapsingHeader(header, ImGuiTreeNodeFlags.DefaultOpen))
        {
            return;
        }

        foreach (var container in containers)
        {
            ImGui.TextWrapped(
                $"{container.ContainerType} (ID {container.ContainerId}): slots={container.SlotCount}, occupied={container.OccupiedSlots}, accessible={(container.HasAccessibleData ? "yes" : "no")}, HQ seen={(container.HasHqItems ? "yes" : "no")}, NQ seen={(container.HasNqItems ? "yes" : "no")}.");
            if (!string.IsNullOrWhiteSpace(container.AvailabilityNote))
            {
                ImGui.TextWrapped(container.AvailabilityNote);
            }

            ImGui.Spacing();
        }
    }

    /// <summary>
    /// Lays out every field of the inspection snapshot in read-only sections. The raw value list
    /// sits under its own header, collapsed by default.
    /// </summary>
    private static void DrawRetainerListReport(RetainerListInspectionReport inspection)
    {
        if (!ImGui.CollapsingHeader("Retainer List Inspector", ImGuiTreeNodeFlags.DefaultOpen))
        {
            return;
        }

        ImGui.TextWrapped("Support/troubleshooting view. Uses typed Dalamud APIs and a supported addon node-tree walk for visible text nodes, with raw AtkValues kept for comparison.");
        ImGui.TextWrapped($"Captured at: {inspection.CapturedAtUtc:O}");
        ImGui.TextWrapped($"OccupiedSummoningBell: {(inspection.IsOccupiedSummoningBell ? "true" : "false")} (typed: ICondition[ConditionFlag.OccupiedSummoningBell])");
        ImGui.Spacing();

        ImGui.TextUnformatted("Typed Addon/Agent Signals");
        ImGui.Separator();
        ImGui.TextWrapped(
            $"Addon IsNull={inspection.Addon.IsNull}, IsReady={inspection.Addon.IsReady}, IsVisible={inspection.Addon.IsVisible}, Name={inspection.Addon.Name ?? "(null)"}, Id={inspection.Addon.Id}, AtkValuesCount={inspection.Addon.AtkValuesCount}");
        ImGui.TextWrapped($"Addon Source: {inspection.Addon.Source}");
        ImGui.TextWrapped(
            $"Agent IsNull={inspection.Agent.IsNull}, IsAgentActive={inspection.Agent.IsAgentActive}, IsAddonReady={inspection.Agent.IsAddonReady}, IsAddonShown={inspection.Agent.IsAddonShown}, AddonId={inspection.Agent.AddonId}");
        ImGui.TextWrapped($"Agent Source: {inspection.Agent.Source}");
        ImGui.TextWrapped($"Addon lifecycle events observed: {inspection.AddonLifecycleEventCount} (last={FormatTimestamp(inspection.LastAddonLifecycleEventAtUtc)})");
        ImGui.TextWrapped($"Agent lifecycle events observed: {inspection.AgentLifecycleEventCount} (last={FormatTimestamp(inspection.LastAgentLifecycleEventAtUtc)})");
        ImGui.Spacing();

        ImGui.TextUnformatted("Retainer Row Candidates");
        ImGui.Separator();
        if (inspection.RowCandidates.Count == 0)
        {
            ImGui.TextWrapped("No row candidates discovered from the current visible text node walk.");
        }
        else
        {
            foreach (var row in inspection.RowCandidates)
            {
                ImGui.TextWrapped(
                    $"Row {row.VisibleRowNumber}: displayName='{row.DisplayName}', note/comment={row.NoteOrComment}, listPosition={row.ListPosition}, uniqueIdentifier={row.UniqueIdentifier}, metadata={row.AdditionalVisibleMetadata}");
                ImGui.TextDisabled($"Source: {row.Source}");
                ImGui.Spacing();
            }
        }

        ImGui.TextUnformatted("Visible Text Nodes");
        ImGui.Separator();
        if (inspection.VisibleTextNodes.Count == 0)
        {
            ImGui.TextWrapped("No visible text-bearing nodes were observed in the RetainerList addon tree snapshot.");
        }
        else
        {
            foreach (var textNode in inspection.VisibleTextNodes)
            {
                ImGui.TextWrapped(
                    $"[{textNode.ObservationIndex}] depth={textNode.Depth}, nodeId={textNode.NodeId}, type={textNode.NodeType}, visible={(textNode.IsVisible ? "true" : "false")}, ptr=0x{textNode.NodePointer:X}");
                ImGui.TextWrapped($"Text: {textNode.Text}");
                ImGui.TextDisabled($"Source: {textNode.Source}");
                ImGui.Spacing();
            }
        }

        ImGui.TextUnformatted("Unavailable Fields");
        ImGui.Separator();
        foreach (var field in inspection.UnavailableFields)
        {
            ImGui.BulletText($"{field.Field}: {field.Status} - {field.Reason}");
        }

        if (ImGui.CollapsingHeader("Raw RetainerList AtkValues"))
        {
            if (inspection.AtkValues.Count == 0)
            {
                ImGui.TextWrapped("No AtkValues observed (addon may be unavailable in current context).");
            }
            else
            {
                foreach (var value in inspection.AtkValues)
                {
                    ImGui.TextWrapped($"[{value.Index}] {value.ValueType} = {value.Value}");
                }
            }
        }
    }

    /// <summary>
    /// Returns "never" for a missing value. Otherwise it gives local time in the invariant
    /// culture's short general format, matching the other "g" timestamps in this window.
    /// </summary>
    private static string FormatTimestamp(DateTimeOffset? value)
    {
        if (!value.HasValue)
        {
            return "never";
        }

        return value.Value.ToLocalTime().ToString("g", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Chooses which screen Draw renders. The constructor picks the start screen, and only the
    /// save, back and edit buttons change it.
    /// </summary>
    private enum ScreenView
    {
        Setup,
        Dashboard,
    }
}
