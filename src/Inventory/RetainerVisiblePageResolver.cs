/*
 * Builds a map from a (container index, slot) pair to the visible page on which the active
 * retainer's item appears, using the CriticalCommonLib sort order. It returns null when there is
 * no sort order, no active retainer, or no entry for that retainer.
 */
using System.Collections.Generic;

using CriticalCommonLib.Models;

namespace Soldavia.DalamudExporter.Inventory;

public sealed class RetainerVisiblePageResolver : IRetainerVisiblePageResolver {
    private readonly IRetainerSortOrderSource sortOrderSource;

    public RetainerVisiblePageResolver(IRetainerSortOrderSource sortOrderSource) {
        this.sortOrderSource = sortOrderSource;
    }

    public IReadOnlyDictionary<(int ContainerIndex, int Slot), int>? BuildCurrentLookup() {
        InventorySortOrder? currentOrder = this.sortOrderSource.GetCurrentSortOrder();
        if (currentOrder is null) { return null; }

        ulong activeRetainerId = this.sortOrderSource.GetActiveRetainerId();
        if (activeRetainerId == 0) { return null; }

        if (!currentOrder.RetainerInventories.TryGetValue(activeRetainerId, out RetainerSortOrder? inventory)) {
            return null;
        }

        Dictionary<(int ContainerIndex, int Slot), int> pages = new();
        for (int i = 0; i < inventory.InventoryCoords.Count; i++) {
            (int Slot, int Page) coord = inventory.InventoryCoords[i];
            // Coordinates are taken 35 per page in list order, so entries 0 to 34 land on page 1
            // and entry 70 lands on page 3.
            int pageNumber = (i / 35) + 1;
            // Only pages 1 to 5 are kept, so from entry 175 onward (page 6) every entry is
            // skipped.
            if (pageNumber < 1 || pageNumber > 5) { continue; }

            (int ContainerIndex, int Slot) lookupKey = (
                ContainerIndex: coord.Page,
                Slot: coord.Slot);
            // If a coordinate repeats, the later entry's page overwrites the earlier one.
            pages[lookupKey] = pageNumber;
        }

        return pages;
    }

}
