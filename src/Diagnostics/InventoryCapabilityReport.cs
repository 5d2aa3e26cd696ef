/*
 * Immutable records hold one timestamped snapshot of which inventory data could be read:
 * per-container observations grouped into character, saddlebag and retainer lists, plus whether
 * HQ/NQ detection and retainer index resolution work, each with a text explanation.
 */
using Dalamud.Game.Inventory;

namespace Soldavia.DalamudExporter.Diagnostics;

public sealed record InventoryCapabilityReport(
    DateTimeOffset CapturedAt,
    IReadOnlyList<ContainerCapabilityObservation> CharacterInventoryContainers,
    IReadOnlyList<ContainerCapabilityObservation> SaddlebagContainers,
    IReadOnlyList<ContainerCapabilityObservation> RetainerContainers,
    HqNqCapabilityObservation HqNqDetection,
    RetainerIndexCapabilityObservation RetainerIndexCapability);

/// <summary>
/// HasHqItems and HasNqItems are separate flags, so both can be true for one container.
/// </summary>
public sealed record ContainerCapabilityObservation(
    GameInventoryType ContainerType,
    uint ContainerId,
    int SlotCount,
    int OccupiedSlots,
    bool HasAccessibleData,
    bool HasHqItems,
    bool HasNqItems,
    string AvailabilityNote);

public sealed record HqNqCapabilityObservation(bool IsSupported, string SupportDetail);

public sealed record RetainerIndexCapabilityObservation(bool IsResolvable, string Detail);
