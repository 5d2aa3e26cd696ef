/*
 * Immutable record holding diagnostics captured at one moment: retainer addon states, detected
 * name, window bounds, helper rendering and resolved profile.
 */
using System;
using System.Collections.Generic;

namespace Soldavia.DalamudExporter.Diagnostics;

/// <summary>
/// Each Has flag sits beside the value it qualifies.
/// </summary>
public sealed record RetainerDebugSnapshot(
    DateTimeOffset CapturedAtUtc,
    IReadOnlyList<RetainerAddonState> Addons,
    bool HasDetectedRetainerName,
    string DetectedRetainerName,
    bool HasRetainerBounds,
    AddonWindowBounds RetainerBounds,
    bool HelperWouldRender,
    bool HasResolvedProfile,
    string ResolvedProfileName,
    string ResolverDetectedName);
