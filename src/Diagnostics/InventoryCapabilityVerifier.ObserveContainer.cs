using Dalamud.Game.Inventory;

namespace Soldavia.DalamudExporter.Diagnostics;

public sealed partial class InventoryCapabilityVerifier
{
    /// <summary>
    /// Describes what the inventory service exposes for one container. A container with no slots
    /// carries a note saying so.
    /// </summary>
    private ContainerCapabilityObservation ObserveContainer(GameInventoryType container)
    {
        var slots = this.gameInventory.GetInventoryItems(container).ToArray();
        var occupied = slots.Where(item => !item.IsEmpty).ToArray();

        return new ContainerCapabilityObservation(
            container,
            (uint)container,
            slots.Length,
            occupied.Length,
            slots.Length > 0,
            occupied.Any(item => item.IsHq),
            occupied.Any(item => !item.IsHq),
            slots.Length > 0
                ? string.Empty
                : "IGameInventory exposed no slots for this container in the current context.");
    }
}
