using System.Collections.Generic;

namespace Soldavia.DalamudExporter.Inventory;

public interface IRetainerVisiblePageResolver {
    IReadOnlyDictionary<(int ContainerIndex, int Slot), int>? BuildCurrentLookup();
}
