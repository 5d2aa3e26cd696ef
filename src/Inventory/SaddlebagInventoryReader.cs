/*
 * Reads both saddlebag containers through the game inventory service, producing one readout per
 * container in ContainerTypes order. It also maps each saddlebag container type to its page
 * number.
 */
using System.Collections.Generic;

using Dalamud.Game.Inventory;
using Dalamud.Plugin.Services;

namespace Soldavia.DalamudExporter.Inventory;

public sealed partial class SaddlebagInventoryReader {
    private const int SaddlebagPage1 = 1;
    private const int SaddlebagPage2 = 2;

    private static readonly GameInventoryType[] ContainerTypes = [
        GameInventoryType.SaddleBag1,
        GameInventoryType.SaddleBag2,
    ];

    private readonly IGameInventory gameInventory;

    public SaddlebagInventoryReader(IGameInventory gameInventory) {
        this.gameInventory = gameInventory;
    }

    public IReadOnlyList<InventoryContainerReadout> Read() {
        var containers = new List<InventoryContainerReadout>(ContainerTypes.Length);
        foreach (GameInventoryType containerType in ContainerTypes) {
            containers.Add(this.ReadContainer(containerType));
        }

        return containers;
    }

    /// <summary>
    /// The mapping goes by enum name, so SaddleBag2 gives 2 and every other type, including types
    /// that are not saddlebags, gives 1.
    /// </summary>
    public static int GetSaddlebagPageNumber(GameInventoryType containerType) {
        return SaddlebagPageNumberHelper.GetPageNumber(containerType.ToString());
    }
}
