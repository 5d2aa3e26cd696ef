/*
 * Immutable diagnostic records describe matching a retainer name against configured profiles; the
 * click-failure record carries raw select-string texts, the parsed name and a nested resolution
 * snapshot.
 */
using System;
using System.Collections.Generic;

namespace Soldavia.DalamudExporter.Diagnostics;

/// <summary>
/// ResolvedProfileIndex is nullable, so a snapshot can carry no index.
/// </summary>
public sealed record RetainerResolutionDebugSnapshot(
    DateTimeOffset CapturedAtUtc,
    IReadOnlyList<RetainerProfileDebugRow> ConfiguredProfiles,
    IReadOnlyList<string> ObservedUiTexts,
    string DetectedRetainerName,
    bool HasResolvedProfile,
    string ResolvedProfileName,
    int? ResolvedProfileIndex,
    string ResolverSummary,
    IReadOnlyList<string> Notes,
    bool CanSyncWithoutSavedProfile);

public sealed record RetainerClickFailureDiagnostics(
    IReadOnlyList<string> RawSelectStringTexts,
    string ParsedRetainerName,
    IReadOnlyList<RetainerProfileDebugRow> ProfilesPassedIntoResolver,
    string MatcherMethod,
    RetainerResolutionDebugSnapshot Resolution);

/// <summary>
/// One profile row: name, export index, active flag.
/// </summary>
public sealed record RetainerProfileDebugRow(
    string FriendlyName,
    int ExportIndex,
    bool IsActive);
