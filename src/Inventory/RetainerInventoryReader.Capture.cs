using System.Collections.Generic;

using Dalamud.Game.Inventory;

namespace Soldavia.DalamudExporter.Inventory;

public sealed partial class RetainerInventoryReader {
    /// <summary>
    /// Reads the open retainer's pages. Each stack carries the visible tab number that the sort
    /// order gives its container index and slot, or null where there is none.
    /// </summary>
    public IReadOnlyList<ObservedInventoryStack> CaptureCurrentRetainerStacks(string? retainerName) {
        IReadOnlyDictionary<(int ContainerIndex, int Slot), int>? pages = this.pageResolver.BuildCurrentLookup();
        List<ObservedInventoryStack> stacks = new();
        foreach (GameInventoryType containerType in RetainerPageContainers) {
            if (!TryGetContainerIndex(containerType, out int containerIndex)) { continue; }

            foreach (ObservedInventoryStack stack in CharacterInventoryReader.ReadContainer(this.gameInventory, containerType, null).Stacks) {
                int? page = pages is not null && pages.TryGetValue((containerIndex, (int)stack.InventorySlot), out int tab) ? tab : null;
                stacks.Add(stack with { PageNumber = page });
            }
        }

        return stacks;
    }
}
