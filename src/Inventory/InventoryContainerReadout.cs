/*
 * Pairs one container's slot capacity with the item stacks read from it.
 */
using Dalamud.Game.Inventory;
namespace Soldavia.DalamudExporter.Inventory;

public sealed record InventoryContainerReadout(
    GameInventoryType ContainerType,
    uint ContainerId,
    int SlotCount,
    IReadOnlyList<ObservedInventoryStack> Stacks)
{
    /// <summary>
    /// Counts listed stacks rather than reading SlotCount.
    /// </summary>
    public int OccupiedSlotCount => this.Stacks.Count;
}
