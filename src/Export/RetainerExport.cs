using System.Text.Json;

namespace Soldavia.DalamudExporter.Export;

public sealed record RetainerExport
{
    /// <summary>
    /// -1 when "retainerIndex" is absent, so a missing index never reads as 0.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("retainerIndex")] public int RetainerIndex { get; init; } = -1;

    [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; init; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("notes")] public string Notes { get; init; } = string.Empty;
}
