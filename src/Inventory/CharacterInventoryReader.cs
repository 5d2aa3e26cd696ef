using System.Collections.Generic;

using Dalamud.Game.Inventory;
using Dalamud.Plugin.Services;

namespace Soldavia.DalamudExporter.Inventory;

/// <summary>
/// Reads the character's bags and crystals, the group the capability verifier calls the
/// character's inventory.
/// </summary>
public sealed class CharacterInventoryReader {
    private static readonly GameInventoryType[] ContainerTypes = [
        GameInventoryType.Inventory1,
        GameInventoryType.Inventory2,
        GameInventoryType.Inventory3,
        GameInventoryType.Inventory4,
        GameInventoryType.Crystals,
    ];

    private readonly IGameInventory gameInventory;

    public CharacterInventoryReader(IGameInventory gameInventory) {
        this.gameInventory = gameInventory;
    }

    public IReadOnlyList<InventoryContainerReadout> Read() {
        var containers = new List<InventoryContainerReadout>(ContainerTypes.Length);
        foreach (GameInventoryType containerType in ContainerTypes) {
            containers.Add(ReadContainer(this.gameInventory, containerType, null));
        }

        return containers;
    }

    /// <summary>
    /// Lists the container's slot count and its occupied slots, each stack tagged with the given
    /// page number.
    /// </summary>
    internal static InventoryContainerReadout ReadContainer(IGameInventory gameInventory, GameInventoryType containerType, int? pageNumber) {
        var slots = gameInventory.GetInventoryItems(containerType);
        var stacks = new List<ObservedInventoryStack>();
        foreach (var item in slots) {
            if (item.IsEmpty) { continue; }

            stacks.Add(new ObservedInventoryStack(
                containerType,
                (uint)containerType,
                item.InventorySlot,
                pageNumber,
                item.ItemId,
                item.BaseItemId,
                item.Quantity,
                item.IsHq));
        }

        return new InventoryContainerReadout(containerType, (uint)containerType, slots.Length, stacks);
    }
}
