/*
 * Reads retainer stacks through the game inventory service, with a page resolver that maps
 * container slots to visible pages. The seven retainer page containers are listed in one fixed
 * array. TryGetContainerIndex converts each of them to a zero-based container index.
 */
using Dalamud.Game.Inventory;
using Dalamud.Plugin.Services;

namespace Soldavia.DalamudExporter.Inventory;

public sealed partial class RetainerInventoryReader : IRetainerStackCaptureReader {
    /// <summary>
    /// The order matches TryGetContainerIndex, from RetainerPage1 at index 0 through RetainerPage7
    /// at index 6.
    /// </summary>
    private static readonly GameInventoryType[] RetainerPageContainers = [
        GameInventoryType.RetainerPage1,
        GameInventoryType.RetainerPage2,
        GameInventoryType.RetainerPage3,
        GameInventoryType.RetainerPage4,
        GameInventoryType.RetainerPage5,
        GameInventoryType.RetainerPage6,
        GameInventoryType.RetainerPage7,
    ];

    private readonly IGameInventory gameInventory;
    private readonly IRetainerVisiblePageResolver pageResolver;

    public RetainerInventoryReader(
        IGameInventory gameInventory,
        IRetainerVisiblePageResolver pageResolver) {
        this.gameInventory = gameInventory;
        this.pageResolver = pageResolver;
    }

    private static bool TryGetContainerIndex(GameInventoryType containerType, out int containerIndex) {
        // Any type other than a retainer page maps to -1, which makes the method return false;
        // SaddleBag1, for example, gives false with an index of -1.
        containerIndex = containerType switch {
            GameInventoryType.RetainerPage1 => 0,
            GameInventoryType.RetainerPage2 => 1,
            GameInventoryType.RetainerPage3 => 2,
            GameInventoryType.RetainerPage4 => 3,
            GameInventoryType.RetainerPage5 => 4,
            GameInventoryType.RetainerPage6 => 5,
            GameInventoryType.RetainerPage7 => 6,
            _ => -1,
        };
        return containerIndex >= 0;
    }
}
