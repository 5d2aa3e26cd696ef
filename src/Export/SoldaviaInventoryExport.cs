/*
 * Defines the JSON shape of an inventory export, with attribute-fixed property names. The root
 * record holds a schema version, a source description, a UTC timestamp, retainers and items. Each
 * item carries its totals and a list of per-location quantities. Init-only properties have
 * defaults, so lists left unset are empty arrays rather than null.
 */
using System.Text.Json.Serialization;

namespace Soldavia.DalamudExporter.Export;

public sealed record SoldaviaInventoryExport
{
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = 1;
    
    [JsonPropertyName("source")]
    public ExportSource Source { get; init; } = new();
    
    /// <summary>
    /// Captured when the record is constructed, in round-trip "O" format; because UtcNow has a zero
    /// offset, the text ends in +00:00.
    /// </summary>
    [JsonPropertyName("exportedAt")]
    public string ExportedAt { get; init; } = DateTimeOffset.UtcNow.ToString("O");
    
    [JsonPropertyName("retainers")]
    public IReadOnlyList<RetainerExport> Retainers { get; init; } = Array.Empty<RetainerExport>();
    
    [JsonPropertyName("items")]
    public IReadOnlyList<InventoryItemExport> Items { get; init; } = Array.Empty<InventoryItemExport>();
}

public sealed record ExportSource
{
    [JsonPropertyName("type")]
    public string Type { get; init; } = "dalamud-exporter";
    
    [JsonPropertyName("name")]
    public string Name { get; init; } = "Soldavia Inventory Exporter";
    
    [JsonPropertyName("version")]
    public string Version { get; init; } = "0.1.0";
}

public sealed record InventoryItemExport
{
    [JsonPropertyName("itemId")]
    public int ItemId { get; init; }
    
    [JsonPropertyName("itemName")]
    public string ItemName { get; init; } = string.Empty;
    
    [JsonPropertyName("quantityOwned")]
    public int QuantityOwned { get; init; }
    
    /// <summary>
    /// Nullable, unlike QuantityOwned, so the quality split can be absent while the total is still
    /// set.
    /// </summary>
    [JsonPropertyName("hqQuantity")]
    public int? HqQuantity { get; init; }
    
    [JsonPropertyName("nqQuantity")]
    public int? NqQuantity { get; init; }
    
    [JsonPropertyName("locations")]
    public IReadOnlyList<InventoryLocationExport> Locations { get; init; } = Array.Empty<InventoryLocationExport>();
}

public sealed record InventoryLocationExport
{
    [JsonPropertyName("locationType")]
    public string LocationType { get; init; } = string.Empty;
    
    [JsonPropertyName("quantity")]
    public int Quantity { get; init; }
    
    /// <summary>
    /// Both nullable, so a location may carry a page, a retainer index, or neither.
    /// </summary>
    [JsonPropertyName("page")]
    public int? Page { get; init; }
    
    [JsonPropertyName("retainerIndex")]
    public int? RetainerIndex { get; init; }
    
    [JsonPropertyName("notes")]
    public string? Notes { get; init; }
}
