// Small replacement for CriticalCommonLib's sort order scanner: it answers the retainer sort orders
// that the stand-in game holds for the character it is asked about, once it has been started.
using Dalamud.Plugin.Services;
using HostStandIn;
using Microsoft.Extensions.Hosting;

namespace CriticalCommonLib.Models
{
    public sealed class RetainerSortOrder
    {
        /// <summary>
        /// The retainer's visible slots in order, each as (slot, page container index).
        /// </summary>
        public List<(int Slot, int Container)> InventoryCoords { get; } = new();
    }

    public sealed class InventorySortOrder
    {
        public Dictionary<ulong, RetainerSortOrder> RetainerInventories { get; } = new();
    }
}

namespace CriticalCommonLib.Services
{
    using CriticalCommonLib.Models;

    public interface IOdrScanner
    {
        InventorySortOrder? GetSortOrder(ulong characterId);
    }

    public sealed class OdrScanner : IOdrScanner, IHostedService
    {
        private readonly IPluginLog log;
        private bool started;

        public OdrScanner(IFramework framework, IPluginLog log, IPlayerState playerState, IGameInteropProvider gameInteropProvider, IClientState clientState)
        {
            this.log = log;
        }

        public InventorySortOrder? GetSortOrder(ulong characterId)
        {
            var world = GameWorld.Current;
            if (!started || world.State.ContentId != characterId || world.State.RetainerSortOrders.Count == 0)
            {
                return null;
            }

            var order = new InventorySortOrder();
            foreach (var (retainerId, coords) in world.State.RetainerSortOrders)
            {
                var retainer = new RetainerSortOrder();
                retainer.InventoryCoords.AddRange(coords.Select(coord => (coord.Slot, coord.Page)));
                order.RetainerInventories[retainerId] = retainer;
            }

            return order;
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            started = true;
            log.Information("[OdrScanner] started");
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            started = false;
            log.Information("[OdrScanner] stopped");
            return Task.CompletedTask;
        }
    }
}
