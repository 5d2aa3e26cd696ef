/*
 * Bundles one capture: when it was taken, the character and saddlebag containers, and the retainer
 * records, each as a read-only list.
 */
using Soldavia.DalamudExporter.Retainers;
namespace Soldavia.DalamudExporter.Inventory;

public sealed record InventoryReadResult(
    DateTimeOffset CapturedAt,
    IReadOnlyList<InventoryContainerReadout> CharacterInventory,
    IReadOnlyList<InventoryContainerReadout> Saddlebag,
    IReadOnlyList<RetainerCaptureRecord> RetainerCaptures);
