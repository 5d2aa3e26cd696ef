using Dalamud.Game.Inventory;

namespace Soldavia.DalamudExporter.Inventory;

public sealed partial class SaddlebagInventoryReader {
    private InventoryContainerReadout ReadContainer(GameInventoryType containerType) {
        return CharacterInventoryReader.ReadContainer(this.gameInventory, containerType, GetSaddlebagPageNumber(containerType));
    }
}
