using CriticalCommonLib.Models;

namespace Soldavia.DalamudExporter.Inventory;

public interface IRetainerSortOrderSource {
    InventorySortOrder? GetCurrentSortOrder();

    ulong GetActiveRetainerId();
}
