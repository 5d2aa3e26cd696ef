/*
 * Collects read-only diagnostics about the game's retainer UI by reading addons, the RetainerList
 * agent and the summoning-bell condition through Dalamud's IGameGui and ICondition. The
 * constructor registers addon and agent lifecycle listeners, and Dispose must remove them with the
 * same event, name and handler. The RetainerList handlers only bump counters and timestamps that
 * CaptureReport later reads, while the handlers for the debug addon list build a full debug
 * snapshot and log it. Retainer identification gathers visible text, parses a name after a
 * "Retainer:" marker, and matches it against active configured profiles, accepting only a single
 * hit. Native AtkUnitBase structs are read through unsafe pointers for window bounds and node-tree
 * text.
 */
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.Addon.Lifecycle.AddonArgTypes;
using Dalamud.Game.Agent;
using Dalamud.Game.Agent.AgentArgTypes;
using Dalamud.Game.ClientState.Conditions;
using Dalamud.Game.NativeWrapper;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Component.GUI;
using System;
using System.Collections.Generic;
using System.Linq;
using Soldavia.DalamudExporter.Retainers;

namespace Soldavia.DalamudExporter.Diagnostics;

/// <summary>
/// Read-only diagnostics for retainer-related UI surfaces.
/// </summary>
public sealed partial class RetainerListInspector : IDisposable
{
    /// <summary>
    /// The RetainerList addon gets the counting handler for three events and is also in
    /// DebugAddonNames, so its PreDraw and PreFinalize events reach both handlers.
    /// </summary>
    private const string RetainerListAddonName = "RetainerList";
    private const string SelectStringAddonName = "SelectString";
    /// <summary>
    /// This addon is the second fallback in GetCurrentRetainerUiTexts, read only when SelectString
    /// yields no text.
    /// </summary>
    private const string RetainerInventoryAddonName = "Retainer";
    /// <summary>
    /// This list drives three things: listener registration, listener removal in Dispose, and the
    /// rows of RetainerDebugSnapshot.Addons in this order. Adding a name here adds
    /// PreDraw/PreFinalize logging for that addon and one more log line per logged event.
    /// </summary>
    private static readonly string[] DebugAddonNames =
    {
        "Retainer",
        "RetainerList",
        "RetainerItemTransferList",
        "InventoryRetainer",
        "InventoryRetainerLarge",
        "InventoryExpansion",
        "RetainerSell",
        "RetainerHistory",
        "RetainerTaskAsk",
        "SelectString",
        "SelectYesno",
        "Talk"
    };

    /// <summary>
    /// Each of these four services is kept for the object's lifetime; both lifecycle services are
    /// needed again in Dispose to unregister.
    /// </summary>
    private readonly IGameGui gameGui;
    private readonly ICondition condition;
    private readonly IAddonLifecycle addonLifecycle;
    private readonly IAgentLifecycle agentLifecycle;

    /// <summary>
    /// Written only by the lifecycle handlers and read by CaptureReport. In C#'s default unchecked
    /// context the counts wrap to negative after int.MaxValue events.
    /// </summary>
    private int addonEventCount;
    private int agentEventCount;
    /// <summary>
    /// Stay null until the first matching event, so a report can tell "never seen" apart from a
    /// real time.
    /// </summary>
    private DateTimeOffset? lastAddonEventAtUtc;
    private DateTimeOffset? lastAgentEventAtUtc;

    public RetainerListInspector(
        IGameGui gameGui,
        ICondition condition,
        IAddonLifecycle addonLifecycle,
        IAgentLifecycle agentLifecycle)
    {
        this.gameGui = gameGui;
        this.condition = condition;
        this.addonLifecycle = addonLifecycle;
        this.agentLifecycle = agentLifecycle;

        // RetainerList gets PostSetup, PreDraw and PreFinalize on the counting handler; PostSetup
        // is counted but never logged, because the loop below registers only PreDraw and
        // PreFinalize.
        this.addonLifecycle.RegisterListener(AddonEvent.PostSetup, RetainerListAddonName, OnAddonLifecycleEvent);
        this.addonLifecycle.RegisterListener(AddonEvent.PreDraw, RetainerListAddonName, OnAddonLifecycleEvent);
        this.addonLifecycle.RegisterListener(AddonEvent.PreFinalize, RetainerListAddonName, OnAddonLifecycleEvent);

        foreach (var addonName in DebugAddonNames)
        {
            this.addonLifecycle.RegisterListener(AddonEvent.PreDraw, addonName, OnTrackedAddonLifecycleEvent);
            this.addonLifecycle.RegisterListener(AddonEvent.PreFinalize, addonName, OnTrackedAddonLifecycleEvent);
        }

        // Only PostShow and Hide of the RetainerList agent feed agentEventCount; other agents and
        // events are not counted.
        this.agentLifecycle.RegisterListener(AgentEvent.PostShow, AgentId.RetainerList, OnAgentLifecycleEvent);
        this.agentLifecycle.RegisterListener(AgentEvent.Hide, AgentId.RetainerList, OnAgentLifecycleEvent);
    }

    public void Dispose()
    {
        // Removal mirrors the constructor's registrations one for one; a pair left out here would
        // keep calling into this object after disposal.
        this.addonLifecycle.UnregisterListener(AddonEvent.PostSetup, RetainerListAddonName, OnAddonLifecycleEvent);
        this.addonLifecycle.UnregisterListener(AddonEvent.PreDraw, RetainerListAddonName, OnAddonLifecycleEvent);
        this.addonLifecycle.UnregisterListener(AddonEvent.PreFinalize, RetainerListAddonName, OnAddonLifecycleEvent);

        foreach (var addonName in DebugAddonNames)
        {
            this.addonLifecycle.UnregisterListener(AddonEvent.PreDraw, addonName, OnTrackedAddonLifecycleEvent);
            this.addonLifecycle.UnregisterListener(AddonEvent.PreFinalize, addonName, OnTrackedAddonLifecycleEvent);
        }

        this.agentLifecycle.UnregisterListener(AgentEvent.PostShow, AgentId.RetainerList, OnAgentLifecycleEvent);
        this.agentLifecycle.UnregisterListener(AgentEvent.Hide, AgentId.RetainerList, OnAgentLifecycleEvent);
    }

    /// <summary>
    /// Builds a one-shot report of RetainerList state; the lifecycle counters it includes reflect
    /// every event since construction, not just this call.
    /// </summary>
    public RetainerListInspectionReport CaptureReport()
    {
        var generatedAtUtc = DateTimeOffset.UtcNow;
        var isRetainerConditionActive = condition[ConditionFlag.OccupiedSummoningBell];

        var addonPtr = gameGui.GetAddonByName(RetainerListAddonName, 1);
        var agentPtr = gameGui.GetAgentById((int)AgentId.RetainerList);

        // Every property read is guarded by IsNull, so a missing addon gives false flags, a null
        // Name, Id 0 and zero AtkValues instead of reading through a null pointer.
        var addon = new AddonMetadata(
            IsNull: addonPtr.IsNull,
            IsReady: addonPtr.IsNull == false && addonPtr.IsReady,
            IsVisible: addonPtr.IsNull == false && addonPtr.IsVisible,
            Name: addonPtr.IsNull ? null : addonPtr.Name,
            Id: addonPtr.IsNull ? (ushort)0 : addonPtr.Id,
            AtkValuesCount: addonPtr.IsNull ? 0 : addonPtr.AtkValuesCount,
            Source: "Typed API (IGameGui.GetAddonByName)");

        var agent = new AgentMetadata(
            IsNull: agentPtr.IsNull,
            IsAgentActive: agentPtr.IsNull == false && agentPtr.IsAgentActive,
            IsAddonReady: agentPtr.IsNull == false && agentPtr.IsAddonReady,
            IsAddonShown: agentPtr.IsNull == false && agentPtr.IsAddonShown,
            AddonId: agentPtr.IsNull ? (ushort)0 : agentPtr.AddonId,
            Source: "Typed API (IGameGui.GetAgentById / AgentId.RetainerList)");

        // Both extractors return empty lists for a null addon; row candidates are derived from the
        // text nodes, not from the AtkValues.
        var atkValues = ExtractAtkValues(addonPtr);
        var visibleTextNodes = ExtractVisibleTextNodes(addonPtr);
        var rows = ExtractRowCandidates(visibleTextNodes);

        // The note/comment field is reported unavailable on every call; the display-name entry is
        // added only when no row candidate survived filtering.
        var unavailable = new List<RetainerUnavailableField>
        {
            new(
                "retainerNoteOrComment",
                "No dedicated typed public Dalamud field for retainer notes/comments was found through IGameGui/ICondition/Agent lifecycle surfaces.",
                "Unavailable")
        };

        if (rows.Count == 0)
        {
            unavailable.Add(new RetainerUnavailableField(
                "retainerDisplayName",
                "No visible text-bearing addon nodes were observed for RetainerList in the current runtime snapshot.",
                "Unavailable in current context"));
        }

        return new RetainerListInspectionReport(
            CapturedAtUtc: generatedAtUtc,
            IsOccupiedSummoningBell: isRetainerConditionActive,
            Addon: addon,
            Agent: agent,
            AddonLifecycleEventCount: addonEventCount,
            LastAddonLifecycleEventAtUtc: lastAddonEventAtUtc,
            AgentLifecycleEventCount: agentEventCount,
            LastAgentLifecycleEventAtUtc: lastAgentEventAtUtc,
            AtkValues: atkValues,
            VisibleTextNodes: visibleTextNodes,
            RowCandidates: rows,
            UnavailableFields: unavailable);
    }

    /// <summary>
    /// True only while the OccupiedSummoningBell condition flag is set; no addon is inspected.
    /// </summary>
    public bool IsRetainerUiActive()
    {
        return condition[ConditionFlag.OccupiedSummoningBell];
    }

    /// <summary>
    /// Returns false without touching the UI when the bell flag is clear. Otherwise it parses
    /// SelectString text and returns true only for a non-blank name; on false, retainerName is an
    /// empty string.
    /// </summary>
    public bool TryDetectCurrentRetainerName(out string retainerName)
    {
        retainerName = string.Empty;

        if (!condition[ConditionFlag.OccupiedSummoningBell])
        {
            return false;
        }

        var selectStringTexts = TryGetCurrentSelectStringTexts();
        retainerName = ParseRetainerNameFromRawSelectStringTexts(selectStringTexts);
        return !string.IsNullOrWhiteSpace(retainerName);
    }

    /// <summary>
    /// The bounds come from the SelectString addon; false when it is missing, hidden or has a null
    /// address.
    /// </summary>
    public bool TryGetOpenRetainerWindowBounds(out AddonWindowBounds bounds)
        => TryGetAddonBounds(SelectStringAddonName, out bounds);

    /// <summary>
    /// Runs the shared evaluation and then looks the resolved id up in the same list, so true means
    /// exactly one active profile matched. If two profiles share a ProfileId, FirstOrDefault
    /// returns the first.
    /// </summary>
    public bool TryResolveCurrentRetainerProfile(
        IReadOnlyList<RetainerProfile> profiles,
        out RetainerProfile? profile,
        out string detectedName)
    {
        var observedTexts = GetCurrentRetainerUiTexts();
        // An empty string here, whether from a clear bell flag or a failed parse, switches the
        // evaluation to matching observed UI text instead of a parsed name.
        var parsedRetainerName = TryDetectCurrentRetainerName(out var detectedRetainerName)
            ? detectedRetainerName
            : string.Empty;

        var evaluation = EvaluateCurrentRetainerProfileResolution(profiles, observedTexts, parsedRetainerName);
        // Only a unique match yields an id; ambiguous and empty results leave profile null.
        profile = evaluation.ResolvedProfileId is null
            ? null
            : profiles.FirstOrDefault(candidate => candidate.ProfileId == evaluation.ResolvedProfileId.Value);
        // On a unique match this is the parsed name, or the profile's FriendlyName when nothing
        // was parsed; otherwise it is the parsed name or empty.
        detectedName = evaluation.DetectedName;
        return profile is not null;
    }

    /// <summary>
    /// Combines per-addon states, name detection, SelectString bounds and profile resolution into
    /// one snapshot. Name detection runs twice, directly and inside the resolver, and each run
    /// re-reads the live UI.
    /// </summary>
    public RetainerDebugSnapshot CaptureRetainerDebugSnapshot(IReadOnlyList<RetainerProfile> profiles)
    {
        var addons = DebugAddonNames.Select(CaptureAddonState).ToArray();
        var hasDetectedRetainerName = TryDetectCurrentRetainerName(out var detectedRetainerName);
        var hasWindowBounds = TryGetOpenRetainerWindowBounds(out var windowBounds);
        var hasResolvedProfile = TryResolveCurrentRetainerProfile(
            profiles,
            out var resolvedProfile,
            out var resolvedDetectedName);
        // HelperWouldRender depends only on whether SelectString bounds were found, not on name
        // detection or profile resolution.
        var helperWouldRender = hasWindowBounds;

        return new RetainerDebugSnapshot(
            CapturedAtUtc: DateTimeOffset.UtcNow,
            Addons: addons,
            HasDetectedRetainerName: hasDetectedRetainerName,
            DetectedRetainerName: detectedRetainerName,
            HasRetainerBounds: hasWindowBounds,
            RetainerBounds: windowBounds,
            HelperWouldRender: helperWouldRender,
            HasResolvedProfile: hasResolvedProfile,
            ResolvedProfileName: hasResolvedProfile ? resolvedProfile?.FriendlyName ?? string.Empty : string.Empty,
            ResolverDetectedName: resolvedDetectedName);
    }

    public RetainerResolutionDebugSnapshot CaptureRetainerResolutionDebugSnapshot(IReadOnlyList<RetainerProfile> profiles)
    {
        // Rows are sorted by ExportIndex here, unlike the click-failure diagnostics, which keep
        // the caller's order; FriendlyName is trimmed and null becomes empty.
        var profileRows = profiles
            .Select(profile => new RetainerProfileDebugRow(
                FriendlyName: profile.FriendlyName?.Trim() ?? string.Empty,
                ExportIndex: profile.ExportIndex,
                IsActive: profile.IsActive))
            .OrderBy(profile => profile.ExportIndex)
            .ToArray();

        var observedTexts = GetCurrentRetainerUiTexts();
        var parsedRetainerName = TryDetectCurrentRetainerName(out var detectedRetainerName)
            ? detectedRetainerName
            : string.Empty;
        var evaluation = EvaluateCurrentRetainerProfileResolution(profiles, observedTexts, parsedRetainerName);

        // HasResolvedProfile comes from the evaluation's id alone; no lookup back into the profile
        // list happens here.
        return new RetainerResolutionDebugSnapshot(
            CapturedAtUtc: DateTimeOffset.UtcNow,
            ConfiguredProfiles: profileRows,
            ObservedUiTexts: observedTexts,
            DetectedRetainerName: evaluation.DetectedName,
            HasResolvedProfile: evaluation.ResolvedProfileId is not null,
            ResolvedProfileName: evaluation.ResolvedProfileName,
            ResolvedProfileIndex: evaluation.ResolvedProfileIndex,
            ResolverSummary: evaluation.ResolverSummary,
            Notes: evaluation.Notes,
            CanSyncWithoutSavedProfile: evaluation.CanSyncWithoutSavedProfile);
    }

    /// <summary>
    /// Parses SelectString text directly without checking the bell flag, so ParsedRetainerName can
    /// be non-empty even when TryDetectCurrentRetainerName would return false. The nested
    /// resolution snapshot reads the UI again, so its texts can differ from RawSelectStringTexts if
    /// the UI changes between reads.
    /// </summary>
    public RetainerClickFailureDiagnostics CaptureRetainerClickFailureDiagnostics(IReadOnlyList<RetainerProfile> profiles)
    {
        var rawSelectStringTexts = TryGetCurrentSelectStringTexts();
        var detectedName = ParseRetainerNameFromRawSelectStringTexts(rawSelectStringTexts);
        var profileRows = profiles
            .Select(profile => new RetainerProfileDebugRow(
                FriendlyName: profile.FriendlyName?.Trim() ?? string.Empty,
                ExportIndex: profile.ExportIndex,
                IsActive: profile.IsActive))
            .ToArray();

        return new RetainerClickFailureDiagnostics(
            RawSelectStringTexts: rawSelectStringTexts,
            ParsedRetainerName: detectedName,
            ProfilesPassedIntoResolver: profileRows,
            MatcherMethod: "TryResolveCurrentRetainerProfile",
            Resolution: CaptureRetainerResolutionDebugSnapshot(profiles));
    }

    /// <summary>
    /// Returns trimmed, non-blank texts with case-insensitive duplicates removed, keeping
    /// first-seen order. For example, the node texts "Alia ", "alia" and "" become just "Alia". A
    /// missing or hidden addon gives an empty list.
    /// </summary>
    private List<string> ExtractVisibleAddonText(string addonName)
    {
        var addonPtr = gameGui.GetAddonByName(addonName, 1);
        if (addonPtr.IsNull || !addonPtr.IsVisible)
        {
            return new List<string>();
        }

        return ExtractVisibleTextNodes(addonPtr)
            .Select(observation => observation.Text.Trim())
            .Where(text => !string.IsNullOrWhiteSpace(text))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Tries SelectString, then Retainer, then RetainerList, and returns the first non-empty
    /// result; if all three are empty, the result is RetainerList's empty list.
    /// </summary>
    private List<string> GetCurrentRetainerUiTexts()
    {
        var texts = ExtractVisibleAddonText(SelectStringAddonName);
        if (texts.Count > 0)
        {
            return texts;
        }

        texts = ExtractVisibleAddonText(RetainerInventoryAddonName);
        if (texts.Count > 0)
        {
            return texts;
        }

        return ExtractVisibleAddonText(RetainerListAddonName);
    }

    private List<string> TryGetCurrentSelectStringTexts()
    {
        return ExtractVisibleAddonText(SelectStringAddonName);
    }

    /// <summary>
    /// Joins the texts with newlines, finds the first "Retainer:" (any case), and takes the rest of
    /// that same line, trimmed. For example, "Retainer: Alia" followed by another entry gives
    /// "Alia". If "Retainer:" stands alone in its own entry, the text up to the newline is blank
    /// and the result is "".
    /// </summary>
    private static string ParseRetainerNameFromRawSelectStringTexts(IReadOnlyList<string> rawSelectStringTexts)
    {
        if (rawSelectStringTexts.Count == 0)
        {
            return string.Empty;
        }

        var joined = string.Join(Environment.NewLine, rawSelectStringTexts);
        var retainerMarkerIndex = joined.IndexOf("Retainer:", StringComparison.OrdinalIgnoreCase);
        if (retainerMarkerIndex < 0)
        {
            return string.Empty;
        }

        // The range starts just past the nine-character marker, so the trailing colon is never
        // part of the name.
        var afterMarker = joined[(retainerMarkerIndex + "Retainer:".Length)..];
        var newlineIndex = afterMarker.IndexOfAny(new[] { '\r', '\n' });
        var candidate = newlineIndex >= 0 ? afterMarker[..newlineIndex] : afterMarker;
        return candidate.Trim();
    }

    /// <summary>
    /// Produces the outcome and human-readable notes shared by profile resolution and the debug
    /// snapshots. A clear bell flag, no active profiles or no observed text only add notes;
    /// matching still runs. CanSyncWithoutSavedProfile is false on every return path.
    /// </summary>
    private RetainerResolutionEvaluation EvaluateCurrentRetainerProfileResolution(
        IReadOnlyList<RetainerProfile> profiles,
        IReadOnlyList<string> observedTexts,
        string? parsedRetainerName)
    {
        var notes = new List<string>();
        if (!condition[ConditionFlag.OccupiedSummoningBell])
        {
            notes.Add("The retainer interaction condition flag is not set.");
        }

        // A profile takes part only if it is active and has a non-blank FriendlyName; the others
        // get no note at all.
        var activeProfiles = profiles
            .Where(candidate => candidate.IsActive)
            .Where(candidate => !string.IsNullOrWhiteSpace(candidate.FriendlyName))
            .ToArray();

        if (activeProfiles.Length == 0)
        {
            notes.Add("No active retainer profiles are configured.");
        }

        if (observedTexts.Count == 0)
        {
            notes.Add("No visible retainer UI text was extracted from SelectString or fallback retainer addons.");
        }

        var candidateHits = new List<RetainerProfile>();
        // A parsed name takes priority: when present, observed texts are ignored entirely and each
        // active profile is compared with the parsed name alone.
        if (!string.IsNullOrWhiteSpace(parsedRetainerName))
        {
            foreach (var candidate in activeProfiles)
            {
                if (!RetainerProfileMatcher.NamesMatch(candidate.FriendlyName, parsedRetainerName))
                {
                    notes.Add($"Slot {candidate.ExportIndex} ({candidate.FriendlyName}) did not match the parsed retainer name.");
                    continue;
                }

                candidateHits.Add(candidate);
                notes.Add($"Slot {candidate.ExportIndex} ({candidate.FriendlyName}) matched the parsed retainer name '{parsedRetainerName}'.");
            }
        }
        else
        {
            foreach (var candidate in activeProfiles)
            {
                // Fallback: a profile matches if any observed text matches its name.
                // FirstOrDefault yields null when nothing matches, and the whitespace test treats
                // that as a miss.
                var observedMatch = observedTexts.FirstOrDefault(text => RetainerProfileMatcher.NamesMatch(text, candidate.FriendlyName));
                if (string.IsNullOrWhiteSpace(observedMatch))
                {
                    notes.Add($"Slot {candidate.ExportIndex} ({candidate.FriendlyName}) did not match the observed UI text.");
                    continue;
                }

                candidateHits.Add(candidate);
                notes.Add($"Slot {candidate.ExportIndex} ({candidate.FriendlyName}) matched observed text '{observedMatch}'.");
            }
        }

        // Exactly one hit resolves. If both slot 1 and slot 3 are named "Alia", two hits make the
        // result ambiguous, and the note lists "slot 1 (Alia), slot 3 (Alia)".
        if (candidateHits.Count == 1)
        {
            var resolved = candidateHits[0];
            var detectedName = !string.IsNullOrWhiteSpace(parsedRetainerName)
                ? parsedRetainerName
                : resolved.FriendlyName;

            return new RetainerResolutionEvaluation(
                ResolvedProfileId: resolved.ProfileId,
                ResolvedProfileName: resolved.FriendlyName,
                ResolvedProfileIndex: resolved.ExportIndex,
                DetectedName: detectedName,
                ResolverSummary: $"Resolved to slot {resolved.ExportIndex} ({resolved.FriendlyName}).",
                Notes: notes,
                CanSyncWithoutSavedProfile: false);
        }

        if (candidateHits.Count > 1)
        {
            var duplicateSummary = string.Join(", ", candidateHits.Select(profile => $"slot {profile.ExportIndex} ({profile.FriendlyName})"));
            notes.Add($"Resolution is ambiguous because multiple profiles matched: {duplicateSummary}.");
            return new RetainerResolutionEvaluation(
                ResolvedProfileId: null,
                ResolvedProfileName: string.Empty,
                ResolvedProfileIndex: null,
                DetectedName: parsedRetainerName ?? string.Empty,
                ResolverSummary: "No unique profile matched the visible retainer text.",
                Notes: notes,
                CanSyncWithoutSavedProfile: false);
        }

        // Also reached when there are no active profiles, because the matching loops then add no
        // hits.
        notes.Add("No configured profile matched the visible retainer text.");
        return new RetainerResolutionEvaluation(
            ResolvedProfileId: null,
            ResolvedProfileName: string.Empty,
            ResolvedProfileIndex: null,
            DetectedName: parsedRetainerName ?? string.Empty,
            ResolverSummary: "No configured profile matched the visible retainer text.",
            Notes: notes,
            CanSyncWithoutSavedProfile: false);
    }

    /// <summary>
    /// Internal result shared by TryResolveCurrentRetainerProfile and
    /// CaptureRetainerResolutionDebugSnapshot; ResolvedProfileId is null unless exactly one profile
    /// matched.
    /// </summary>
    private sealed record RetainerResolutionEvaluation(
        Guid? ResolvedProfileId,
        string ResolvedProfileName,
        int? ResolvedProfileIndex,
        string DetectedName,
        string ResolverSummary,
        IReadOnlyList<string> Notes,
        bool CanSyncWithoutSavedProfile);

    /// <summary>
    /// Ignores the event kind and arguments; it only counts and timestamps RetainerList addon
    /// events.
    /// </summary>
    private void OnAddonLifecycleEvent(AddonEvent _, AddonArgs __)
    {
        addonEventCount++;
        lastAddonEventAtUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Passes an empty profile list, so the snapshot's resolution part never finds a profile; only
    /// name detection, bounds and addon states carry information. Each event writes one summary
    /// line plus one line per DebugAddonNames entry, which is 13 lines for the 12 names.
    /// </summary>
    private void OnTrackedAddonLifecycleEvent(AddonEvent eventType, AddonArgs _)
    {
        var snapshot = CaptureRetainerDebugSnapshot(Array.Empty<RetainerProfile>());
        Plugin.Log.Information(
            "[RetainerDebug] lifecycle={EventType} helperWouldRender={HelperWouldRender} detectedName={DetectedName}",
            eventType,
            snapshot.HelperWouldRender,
            snapshot.HasDetectedRetainerName ? snapshot.DetectedRetainerName : "(none)");

        foreach (var addon in snapshot.Addons)
        {
            Plugin.Log.Information(
                "[RetainerDebug] addon={AddonName} exists={Exists} visible={Visible} x={X} y={Y} width={Width} height={Height} boundsValid={BoundsValid}",
                addon.Name,
                addon.Exists,
                addon.IsVisible,
                addon.X,
                addon.Y,
                addon.Width,
                addon.Height,
                addon.BoundsValid);
        }
    }

    /// <summary>
    /// Counts RetainerList agent PostShow and Hide events the same way the addon handler does.
    /// </summary>
    private void OnAgentLifecycleEvent(AgentEvent _, AgentArgs __)
    {
        agentEventCount++;
        lastAgentEventAtUtc = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Gives three outcomes: addon not found (Exists false), found with a null address (Exists true
    /// with zero geometry), or real geometry. Scaled sizes are clamped at 0, and bounds count as
    /// valid only when the addon is visible and both sides exceed 1; a width of 0.5 is therefore
    /// invalid.
    /// </summary>
    private unsafe RetainerAddonState CaptureAddonState(string addonName)
    {
        var addonPtr = gameGui.GetAddonByName(addonName, 1);
        if (addonPtr.IsNull)
        {
            return new RetainerAddonState(
                Name: addonName,
                Exists: false,
                IsVisible: false,
                X: 0,
                Y: 0,
                Width: 0,
                Height: 0,
                BoundsValid: false);
        }

        var addonStruct = (AtkUnitBase*)addonPtr.Address;
        if (addonStruct == null)
        {
            return new RetainerAddonState(
                Name: addonName,
                Exists: true,
                IsVisible: addonPtr.IsVisible,
                X: 0,
                Y: 0,
                Width: 0,
                Height: 0,
                BoundsValid: false);
        }

        var width = Math.Max(0f, addonStruct->GetScaledWidth(true));
        var height = Math.Max(0f, addonStruct->GetScaledHeight(true));
        var boundsValid = addonPtr.IsVisible && width > 1f && height > 1f;

        return new RetainerAddonState(
            Name: addonName,
            Exists: true,
            IsVisible: addonPtr.IsVisible,
            X: addonStruct->X,
            Y: addonStruct->Y,
            Width: width,
            Height: height,
            BoundsValid: boundsValid);
    }

    /// <summary>
    /// Unlike CaptureAddonState, this clamps sizes to at least 1 and requires visibility, so a
    /// visible zero-size addon still returns true with a 1×1 rectangle.
    /// </summary>
    public unsafe bool TryGetAddonBounds(string addonName, out AddonWindowBounds bounds)
    {
        bounds = default;

        var addonPtr = gameGui.GetAddonByName(addonName, 1);
        if (addonPtr.IsNull || !addonPtr.IsVisible)
        {
            return false;
        }

        var addonStruct = (AtkUnitBase*)addonPtr.Address;
        if (addonStruct == null)
        {
            return false;
        }

        var width = Math.Max(1f, addonStruct->GetScaledWidth(true));
        var height = Math.Max(1f, addonStruct->GetScaledHeight(true));

        bounds = new AddonWindowBounds(
            Left: addonStruct->X,
            Top: addonStruct->Y,
            Width: width,
            Height: height);
        return true;
    }

    /// <summary>
    /// Lists every AtkValue of the addon with its position, type name and ToString preview; a null
    /// GetValue result becomes an empty preview.
    /// </summary>
    private static List<AtkValueObservation> ExtractAtkValues(AtkUnitBasePtr addon)
    {
        var values = new List<AtkValueObservation>();
        if (addon.IsNull)
        {
            return values;
        }

        var index = 0;
        foreach (var atkValue in addon.AtkValues)
        {
            var type = atkValue.ValueType;
            var preview = atkValue.GetValue()?.ToString() ?? string.Empty;

            values.Add(new AtkValueObservation(
                Index: index,
                ValueType: type.ToString(),
                Value: preview));
            index++;
        }

        return values;
    }

    /// <summary>
    /// One visited set is created per call and shared by the whole traversal, which starts at the
    /// addon's RootNode at depth 0; an addon with no root node yields an empty list.
    /// </summary>
    private static unsafe List<RetainerTextNodeObservation> ExtractVisibleTextNodes(AtkUnitBasePtr addon)
    {
        var observations = new List<RetainerTextNodeObservation>();
        if (addon.IsNull)
        {
            return observations;
        }

        var visited = new HashSet<nint>();
        var addonStruct = (AtkUnitBase*)addon.Address;

        if (addonStruct->RootNode != null)
        {
            TraverseNodeTree(addonStruct->RootNode, depth: 0, observations, visited);
        }

        return observations;
    }

    /// <summary>
    /// Both passes run at the caller's depth and share the visited set, so a node that is both in
    /// the sibling chain and in NodeList is handed to TraverseNodeTree twice with the same set.
    /// </summary>
    private static unsafe void TraverseComponentTree(
        AtkUldManager* uldManager,
        int depth,
        List<RetainerTextNodeObservation> observations,
        HashSet<nint> visited)
    {
        if (uldManager == null)
        {
            return;
        }

        // Traverse both the rendered node chain and the complete node list.
        for (var sibling = uldManager->RootNode; sibling != null; sibling = sibling->PrevSiblingNode)
        {
            TraverseNodeTree(sibling, depth, observations, visited);
        }

        // The count is read once before the loop, and each NodeList entry from 0 to count−1 is
        // visited in order.
        var nodeCount = uldManager->NodeListCount;
        for (var i = 0; i < nodeCount; i++)
        {
            var node = uldManager->NodeList[i];
            TraverseNodeTree(node, depth, observations, visited);
        }
    }

    /// <summary>
    /// Keeps trimmed texts that pass IsLikelyDisplayString, removes case-sensitive duplicates
    /// (unlike the case-insensitive check in ExtractVisibleAddonText), and keeps at most the first
    /// 8. For example, "Alia", "alia", "Alia" and "x" give the rows "Alia" (1) and "alia" (2).
    /// </summary>
    private static List<RetainerRowCandidate> ExtractRowCandidates(IReadOnlyList<RetainerTextNodeObservation> visibleTextNodes)
    {
        var stringCandidates = visibleTextNodes
            .Where(value => IsLikelyDisplayString(value.Text))
            .Select(value => value.Text.Trim())
            .Distinct(StringComparer.Ordinal)
            .Take(8)
            .ToArray();

        var rows = new List<RetainerRowCandidate>(stringCandidates.Length);

        for (var i = 0; i < stringCandidates.Length; i++)
        {
            // Both the list position and the row number are this 1-based position among the
            // candidates, not a row index read from the game.
            var slotIndex = i + 1;
            // First cannot throw here because each candidate was taken from this same list; the
            // first node with that trimmed text supplies the pointer, depth and id.
            var source = visibleTextNodes.First(value => string.Equals(value.Text.Trim(), stringCandidates[i], StringComparison.Ordinal));

            rows.Add(new RetainerRowCandidate(
                ListPosition: slotIndex,
                VisibleRowNumber: slotIndex,
                DisplayName: stringCandidates[i],
                NoteOrComment: "Not available",
                UniqueIdentifier: $"0x{source.NodePointer:X}",
                AdditionalVisibleMetadata: $"depth={source.Depth}, nodeId={source.NodeId}, type={source.NodeType}",
                Source: "Addon tree text extraction (IGameGui.GetAddonByName -> RootNode / UldManager -> visible text nodes)"));
        }

        return rows;
    }

    /// <summary>
    /// Rejects blank text, text shorter than two characters after trimming, and text starting with
    /// '&lt;' or '{'; everything else counts as displayable.
    /// </summary>
    private static bool IsLikelyDisplayString(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var trimmed = value.Trim();
        if (trimmed.Length < 2)
        {
            return false;
        }

        if (trimmed.StartsWith("<", StringComparison.Ordinal) || trimmed.StartsWith("{", StringComparison.Ordinal))
        {
            return false;
        }

        return true;
    }
}
