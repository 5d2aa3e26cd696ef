/*
 * Builds one inventory snapshot containing a UTC timestamp plus character, saddlebag and retainer
 * readouts, gathered in that order by CaptureReadout. The two container readers are created here
 * from the shared game inventory service, while the retainer session is passed in.
 */
using System;

using Dalamud.Plugin.Services;

using Soldavia.DalamudExporter.Retainers;

namespace Soldavia.DalamudExporter.Inventory;

public sealed class InventoryReadCoordinator {
    private readonly CharacterInventoryReader characterInventoryReader;
    private readonly SaddlebagInventoryReader saddlebagInventoryReader;
    /// <summary>
    /// Held by reference; only its current captures are read here.
    /// </summary>
    private readonly RetainerCaptureSession retainerCaptureSession;

    public InventoryReadCoordinator(
        IGameInventory gameInventory,
        RetainerCaptureSession retainerCaptureSession) {
        this.characterInventoryReader = new CharacterInventoryReader(gameInventory);
        this.saddlebagInventoryReader = new SaddlebagInventoryReader(gameInventory);
        this.retainerCaptureSession = retainerCaptureSession;
    }

    public InventoryReadResult CaptureReadout() {
        // C# evaluates the arguments left to right, so the timestamp is taken before any reader
        // runs.
        return new InventoryReadResult(
            DateTimeOffset.UtcNow,
            this.characterInventoryReader.Read(),
            this.saddlebagInventoryReader.Read(),
            this.retainerCaptureSession.GetCaptures());
    }
}
