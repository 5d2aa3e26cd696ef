/*
 * Immutable snapshot of one retainer list inspection: capture time, bell state, addon and agent
 * metadata, lifecycle event counts and collected observations.
 */
namespace Soldavia.DalamudExporter.Diagnostics;

public sealed record RetainerListInspectionReport(
    DateTimeOffset CapturedAtUtc,
    bool IsOccupiedSummoningBell,
    AddonMetadata Addon,
    AgentMetadata Agent,
    int AddonLifecycleEventCount,
    DateTimeOffset? LastAddonLifecycleEventAtUtc,
    int AgentLifecycleEventCount,
    DateTimeOffset? LastAgentLifecycleEventAtUtc,
    IReadOnlyList<AtkValueObservation> AtkValues,
    IReadOnlyList<RetainerTextNodeObservation> VisibleTextNodes,
    IReadOnlyList<RetainerRowCandidate> RowCandidates,
    IReadOnlyList<RetainerUnavailableField> UnavailableFields);
