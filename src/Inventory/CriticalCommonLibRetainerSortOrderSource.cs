/*
 * Supplies the two inputs that retainer page resolution needs. The sort order comes from the ODR
 * scanner, keyed by the current character's content id. The active retainer id is read directly
 * from the game's item order module.
 */
using CriticalCommonLib.Models;
using CriticalCommonLib.Services;

using Dalamud.Plugin.Services;

using FFXIVClientStructs.FFXIV.Client.UI.Misc;

namespace Soldavia.DalamudExporter.Inventory;

public sealed class CriticalCommonLibRetainerSortOrderSource : IRetainerSortOrderSource {
    private readonly IOdrScanner odrScanner;
    private readonly IPlayerState playerState;

    public CriticalCommonLibRetainerSortOrderSource(
        IOdrScanner odrScanner,
        IPlayerState playerState) {
        this.odrScanner = odrScanner;
        this.playerState = playerState;
    }

    public InventorySortOrder? GetCurrentSortOrder() {
        // A zero content id is treated as no character, so null is returned without querying the
        // scanner.
        if (this.playerState.ContentId == 0) {
            return null;
        }

        // Do not cache this.  CriticalCommonLib writes a replacement object for the
        // local character in CloudSortingManager.ReadItemOrderModule().
        return this.odrScanner.GetSortOrder(this.playerState.ContentId);
    }

    public unsafe ulong GetActiveRetainerId() {
        ItemOrderModule* itemOrder = ItemOrderModule.Instance();
        // A null module instance yields zero, which RetainerVisiblePageResolver treats as no
        // active retainer.
        return itemOrder is not null ? itemOrder->ActiveRetainerId : 0;
    }
}
