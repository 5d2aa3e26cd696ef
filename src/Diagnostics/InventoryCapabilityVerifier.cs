/*
 * Builds a read-only, timestamped report of what the Dalamud inventory service exposes for three
 * fixed container groups: character bags with crystals, saddlebags and retainer pages.
 * CaptureReport sends each group through ObserveContainers, which calls ObserveContainer once per
 * container type. It then adds a constant HQ/NQ observation and a retainer-index observation
 * derived from the retainer group's results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalamud.Game.Inventory;
using Dalamud.Plugin.Services;

namespace Soldavia.DalamudExporter.Diagnostics;

/// <summary>
/// Read-only verifier for Inventory Sync capabilities exposed by the current Dalamud API.
/// </summary>
public sealed partial class InventoryCapabilityVerifier
{
    /// <summary>
    /// Inventory service injected at construction, available to ObserveContainer.
    /// </summary>
    private readonly IGameInventory gameInventory;

    /// <summary>
    /// Array order sets the order of observations in the report's character inventory list.
    /// </summary>
    private static readonly GameInventoryType[] CharacterInventoryContainers =
    {
        GameInventoryType.Inventory1,
        GameInventoryType.Inventory2,
        GameInventoryType.Inventory3,
        GameInventoryType.Inventory4,
        GameInventoryType.Crystals,
    };

    private static readonly GameInventoryType[] SaddlebagContainers =
    {
        GameInventoryType.SaddleBag1,
        GameInventoryType.SaddleBag2,
    };

    /// <summary>
    /// Seven retainer pages; their results are also the sole input to
    /// BuildRetainerIndexObservation.
    /// </summary>
    private static readonly GameInventoryType[] RetainerContainers =
    {
        GameInventoryType.RetainerPage1,
        GameInventoryType.RetainerPage2,
        GameInventoryType.RetainerPage3,
        GameInventoryType.RetainerPage4,
        GameInventoryType.RetainerPage5,
        GameInventoryType.RetainerPage6,
        GameInventoryType.RetainerPage7,
    };

    /// <summary>
    /// Initializes the verifier with the Dalamud inventory service.
    /// </summary>
    /// <param name="gameInventory">Dalamud inventory service.</param>
    public InventoryCapabilityVerifier(IGameInventory gameInventory)
    {
        this.gameInventory = gameInventory;
    }

    /// <summary>
    /// Captures a read-only report about the currently accessible inventory containers.
    /// </summary>
    /// <returns>Inventory capability observation report.</returns>
    public InventoryCapabilityReport CaptureReport()
    {
        // Each group is observed separately, and every entry keeps its position from the matching
        // static array.
        var characterInventory = this.ObserveContainers(CharacterInventoryContainers);
        var saddlebag = this.ObserveContainers(SaddlebagContainers);
        var retainerInventory = this.ObserveContainers(RetainerContainers);

        // The HQ/NQ observation is a constant true with fixed text; it is not derived from the
        // observed containers.
        return new InventoryCapabilityReport(
            DateTimeOffset.UtcNow,
            characterInventory,
            saddlebag,
            retainerInventory,
            new HqNqCapabilityObservation(
                true,
                "GameInventoryItem exposes IsHq and BaseItemId, so HQ and NQ stacks can be distinguished when container data is available."),
            BuildRetainerIndexObservation(retainerInventory));
    }

    private List<ContainerCapabilityObservation> ObserveContainers(IEnumerable<GameInventoryType> containers)
    {
        // Every requested container gets exactly one entry, including ones without accessible
        // data, so the list count always equals the input count.
        var observations = new List<ContainerCapabilityObservation>();
        foreach (var container in containers)
        {
            observations.Add(this.ObserveContainer(container));
        }

        return observations;
    }

    private static RetainerIndexCapabilityObservation BuildRetainerIndexObservation(IReadOnlyList<ContainerCapabilityObservation> retainerInventory)
    {
        // Only pages with HasAccessibleData count; for example, 3 accessible of 7 gives "Observed
        // 3 retainer page container definitions…", and 0 selects the alternative text.
        var observedRetainerContainers = retainerInventory.Count(container => container.HasAccessibleData);
        var prefix = observedRetainerContainers > 0
            ? $"Observed {observedRetainerContainers} retainer page container definitions through IGameInventory. "
            : "Retainer page containers are defined, but none exposed slot data in the current context. ";

        // The capability flag is always false, whatever the count; only the message prefix varies.
        return new RetainerIndexCapabilityObservation(
            false,
            prefix + "Current public Dalamud inventory data exposes retainer pages by container ID, but does not provide a stable retainer identity or retainerIndex mapping from those page observations alone.");
    }
}
