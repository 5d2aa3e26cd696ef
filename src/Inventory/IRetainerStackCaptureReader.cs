using System.Collections.Generic;

namespace Soldavia.DalamudExporter.Inventory;

public interface IRetainerStackCaptureReader {
    IReadOnlyList<ObservedInventoryStack> CaptureCurrentRetainerStacks(string? retainerName);
}
