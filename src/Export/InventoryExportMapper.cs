/*
 * Turns one inventory read into an export snapshot. Every stack from the character inventory, the
 * saddlebag and the retainer captures is grouped by base item id into a private accumulator, which
 * sums HQ and NQ quantities and records the stack as a location entry. Map runs the three
 * accumulation passes in turn, then converts each group into an export item, sorted by item id and
 * named through the caller's resolver. Retainer profiles are filtered on their own into the list
 * of named retainers.
 */
using Soldavia.DalamudExporter.Inventory;
using Soldavia.DalamudExporter.Retainers;

namespace Soldavia.DalamudExporter.Export;

public sealed class InventoryExportMapper
{
    private const string CharacterLocationType = "character";
    private const string SaddlebagLocationType = "saddlebag";
    private const string RetainerLocationType = "retainer";

    public SoldaviaInventoryExport Map(
        InventoryReadResult inventoryReadResult,
        IReadOnlyList<RetainerProfile> profiles,
        Func<uint, string> itemNameResolver)
    {
        var itemGroups = new Dictionary<uint, ExportItemAccumulator>();

        AccumulateLocations(itemGroups, inventoryReadResult.CharacterInventory, CharacterLocationType);
        AccumulateLocations(itemGroups, inventoryReadResult.Saddlebag, SaddlebagLocationType);
        AccumulateRetainerLocations(itemGroups, inventoryReadResult.RetainerCaptures);

        // Sorting by id makes the item order independent of the dictionary's insertion order.
        var items = itemGroups.Values
            .OrderBy(static entry => entry.ItemId)
            .Select(entry => entry.ToExportItem(itemNameResolver))
            .ToArray();

        var retainers = profiles
            .Where(static profile => profile.IsActive)
            .Where(static profile => !string.IsNullOrWhiteSpace(profile.FriendlyName))
            .Where(static profile => !string.Equals(profile.FriendlyName.Trim(), $"Retainer {profile.ExportIndex}", StringComparison.OrdinalIgnoreCase))
            .OrderBy(static profile => profile.ExportIndex)
            .Select(profile => new RetainerExport
            {
                RetainerIndex = profile.ExportIndex,
                Name = profile.FriendlyName,
                Notes = null,
            })
            .ToArray();

        return new SoldaviaInventoryExport
        {
            Retainers = retainers,
            Items = items,
        };
    }

    private static void AccumulateLocations(
        IDictionary<uint, ExportItemAccumulator> itemGroups,
        IReadOnlyList<InventoryContainerReadout> containers,
        string locationType)
    {
        foreach (var container in containers)
        {
            foreach (var stack in container.Stacks)
            {
                // The dictionary is shared across all three passes, so an item held both in the
                // character inventory and by a retainer becomes one accumulator with two location
                // entries.
                if (!itemGroups.TryGetValue(stack.BaseItemId, out var item))
                {
                    item = new ExportItemAccumulator(stack.BaseItemId);
                    itemGroups.Add(stack.BaseItemId, item);
                }

                item.AddStack(stack, locationType);
            }
        }
    }

    private static void AccumulateRetainerLocations(
        IDictionary<uint, ExportItemAccumulator> itemGroups,
        IReadOnlyList<RetainerCaptureRecord> retainerCaptures)
    {
        foreach (var retainerCapture in retainerCaptures)
        {
            foreach (var stack in retainerCapture.Stacks)
            {
                if (!itemGroups.TryGetValue(stack.BaseItemId, out var item))
                {
                    item = new ExportItemAccumulator(stack.BaseItemId);
                    itemGroups.Add(stack.BaseItemId, item);
                }

                // Only retainer stacks carry an index, so character and saddlebag locations keep
                // RetainerIndex null.
                item.AddStack(stack, RetainerLocationType, retainerCapture.RetainerIndex);
            }
        }
    }

    private sealed class ExportItemAccumulator
    {
        private readonly List<InventoryLocationExport> locations = new();
        private int hqQuantity;
        private int nqQuantity;

        public ExportItemAccumulator(uint itemId)
        {
            this.ItemId = itemId;
        }

        public uint ItemId { get; }

        public void AddStack(ObservedInventoryStack stack, string locationType, int? retainerIndex = null)
        {
            // Each stack counts toward exactly one of the two totals, and every stack also adds
            // its own location entry.
            if (stack.IsHq)
            {
                this.hqQuantity += stack.Quantity;
            }
            else
            {
                this.nqQuantity += stack.Quantity;
            }

            this.locations.Add(new InventoryLocationExport
            {
                LocationType = locationType,
                Quantity = stack.Quantity,
                Page = stack.PageNumber,
                RetainerIndex = retainerIndex,
                Notes = null,
            });
        }

        public InventoryItemExport ToExportItem(Func<uint, string> itemNameResolver)
        {
            // The checked sum throws OverflowException rather than wrapping if the combined total
            // exceeds int.MaxValue.
            var quantityOwned = checked(this.hqQuantity + this.nqQuantity);

            return new InventoryItemExport
            {
                ItemId = checked((int)this.ItemId),
                ItemName = itemNameResolver(this.ItemId),
                QuantityOwned = quantityOwned,
                HqQuantity = this.hqQuantity > 0 ? this.hqQuantity : null,
                NqQuantity = this.nqQuantity > 0 ? this.nqQuantity : null,
                Locations = this.locations,
            };
        }
    }
}
