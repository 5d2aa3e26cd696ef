/*
 * Records one stack: its container and slot, optional page, item ids, quantity and high-quality
 * flag.
 */
using Dalamud.Game.Inventory;
namespace Soldavia.DalamudExporter.Inventory;

public sealed record ObservedInventoryStack(
    GameInventoryType ContainerType,
    uint ContainerId,
    uint InventorySlot,
    int? PageNumber,
    uint ItemId,
    uint BaseItemId,
    int Quantity,
    bool IsHq);
