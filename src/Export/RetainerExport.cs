/*
 * A retainer entry for the JSON export, with its property names set explicitly.
 */
using System.Text.Json.Serialization;

namespace Soldavia.DalamudExporter.Export;

public sealed record RetainerExport
{
    /// <summary>
    /// Stays -1 unless an index is assigned.
    /// </summary>
    [JsonPropertyName("retainerIndex")] public int RetainerIndex { get; init; } = -1;

    [JsonPropertyName("name")] public string Name { get; init; } = string.Empty;

    [JsonPropertyName("notes")] public string Notes { get; init; } = string.Empty;
}
