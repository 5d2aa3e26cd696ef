/*
 * Maps a container type name to a page; only "SaddleBag2" gives 2.
 */
namespace Soldavia.DalamudExporter.Inventory;

public static class SaddlebagPageNumberHelper {
    public static int GetPageNumber(string containerTypeName) {
        return containerTypeName == "SaddleBag2" ? 2 : 1;
    }
}
