/*
 * Reads the current inventory, maps it together with the stored retainer profiles into an export
 * model, and serializes it to indented JSON. The JSON then goes one of two ways: it is uploaded to
 * the Soldavia API with the paired device token, or it is written to a local file. Both ways share
 * the same capture-and-serialize step and report per-stage timings in their result message. Upload
 * outcomes are reported back to the retainer profile store through delegates, and only a
 * successful upload clears the retainer capture session. Errors come back as failed ExportResult
 * values instead of propagating as exceptions.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Dalamud.Plugin.Services;
using Soldavia.DalamudExporter.Api;
using Soldavia.DalamudExporter.Inventory;
using Soldavia.DalamudExporter.Retainers;

namespace Soldavia.DalamudExporter.Export;

public sealed class ExportService
{
    /// <summary>
    /// The upload body and the file are both serialized with this shared indented setting.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };

    private readonly string exportPath;
    private readonly Func<InventoryReadResult> captureReadout;
    private readonly Func<IReadOnlyList<RetainerProfile>> getProfiles;
    private readonly Func<PairingStateSnapshot> getPairingState;
    private readonly Action markSuccessfulAuth;
    private readonly Action markSuccessfulSync;
    private readonly Action<string> markAuthFailure;
    private readonly Action clearRetainerCaptureSession;
    private readonly Func<string, string, CancellationToken, Task> uploadInventorySnapshotAsync;
    private readonly Func<uint, string> itemNameResolver;

    /// <summary>
    /// Wraps each concrete service call in a delegate so all logic runs against plain functions.
    /// Item names come from the game's Item sheet.
    /// </summary>
    public ExportService(
        string exportPath,
        InventoryReadCoordinator inventoryReadCoordinator,
        IDataManager dataManager,
        RetainerProfileStore retainerProfileStore,
        RetainerCaptureSession retainerCaptureSession,
        SoldaviaApiClient apiClient)
        : this(
            exportPath,
            () => inventoryReadCoordinator.CaptureReadout(),
            () => retainerProfileStore.GetProfiles(),
            () => retainerProfileStore.GetPairingState(),
            () => retainerProfileStore.MarkSuccessfulAuth(),
            () => retainerProfileStore.MarkSuccessfulSync(),
            message => retainerProfileStore.MarkAuthFailure(message),
            () => retainerCaptureSession.ClearSession(),
            (json, deviceToken, cancellationToken) => apiClient.UploadInventorySnapshotAsync(json, deviceToken, cancellationToken),
            itemId => ResolveItemName(itemId, dataManager))
    {
    }

    /// <summary>
    /// Stores the delegates without null checks. A null delegate only fails when it is invoked;
    /// inside the export methods that exception is turned into a failure result.
    /// </summary>
    internal ExportService(
        string exportPath,
        Func<InventoryReadResult> captureReadout,
        Func<IReadOnlyList<RetainerProfile>> getProfiles,
        Func<PairingStateSnapshot> getPairingState,
        Action markSuccessfulAuth,
        Action markSuccessfulSync,
        Action<string> markAuthFailure,
        Action clearRetainerCaptureSession,
        Func<string, string, CancellationToken, Task> uploadInventorySnapshotAsync,
        Func<uint, string> itemNameResolver)
    {
        this.exportPath = exportPath;
        this.captureReadout = captureReadout;
        this.getProfiles = getProfiles;
        this.getPairingState = getPairingState;
        this.markSuccessfulAuth = markSuccessfulAuth;
        this.markSuccessfulSync = markSuccessfulSync;
        this.markAuthFailure = markAuthFailure;
        this.clearRetainerCaptureSession = clearRetainerCaptureSession;
        this.uploadInventorySnapshotAsync = uploadInventorySnapshotAsync;
        this.itemNameResolver = itemNameResolver;
    }

    /// <summary>
    /// Blocks the calling thread until capture and upload finish, and passes no cancellation.
    /// </summary>
    public ExportResult ExportInventory()
    {
        return ExportInventoryAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    public ExportResult ExportInventoryJson()
    {
        return ExportInventoryJsonAsync(CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Capture or serialization errors surface as "Export failed: ...". Upload problems come back
    /// from TryUploadSnapshotAsync as a result, so they are reported with the timing summary
    /// attached.
    /// </summary>
    public async Task<ExportResult> ExportInventoryAsync(CancellationToken cancellationToken)
    {
        try
        {
            var payload = CaptureAndSerializeInventory(cancellationToken);
            var uploadStartedAt = Stopwatch.GetTimestamp();
            var uploadAttempt = await TryUploadSnapshotAsync(payload.Json, cancellationToken);
            var uploadElapsed = Stopwatch.GetElapsedTime(uploadStartedAt);
            // Seconds use one decimal place, so an upload of 0.34 s shows as "upload 0.3s".
            var timingSummary = $"capture/export {payload.CaptureElapsed.TotalSeconds:F1}s, json {payload.SerializationElapsed.TotalSeconds:F1}s, upload {uploadElapsed.TotalSeconds:F1}s";

            var successMessage =
                "Inventory synced. Stage retainers again before the next sync. " +
                $"Uploaded to Soldavia API: {GetItemCount(payload.Export)} items, " +
                $"{GetRetainerCount(payload.Export)} retainers, " +
                $"{GetLocationCount(payload.Export)} locations " +
                $"({timingSummary})";

            // The success text is built on every run but is returned only when the upload
            // succeeded.
            return uploadAttempt.Succeeded
                ? ExportResult.FromSuccess(successMessage)
                : ExportResult.FromFailure($"Inventory upload failed: {uploadAttempt.Message} ({timingSummary})");
        }
        catch (Exception ex)
        {
            return ExportResult.FromFailure($"Export failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Writes the JSON to exportPath and does nothing else: no upload, and no change to pairing or
    /// retainer session state. The token is only honoured during capture because the file write is
    /// not given it.
    /// </summary>
    public async Task<ExportResult> ExportInventoryJsonAsync(CancellationToken cancellationToken)
    {
        try
        {
            var payload = CaptureAndSerializeInventory(cancellationToken);

            // For a bare file name this yields an empty or null directory, so no folder is created
            // and the path is resolved against the current directory.
            var directory = Path.GetDirectoryName(exportPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var writeStartedAt = Stopwatch.GetTimestamp();
            // ConfigureAwait(false) lets the remainder resume off the caller's context. Nothing
            // after this line depends on that context.
            await File.WriteAllTextAsync(exportPath, payload.Json).ConfigureAwait(false);
            var writeElapsed = Stopwatch.GetElapsedTime(writeStartedAt);
            var timingSummary = $"capture/export {payload.CaptureElapsed.TotalSeconds:F1}s, json {payload.SerializationElapsed.TotalSeconds:F1}s, write {writeElapsed.TotalSeconds:F1}s";

            return ExportResult.FromSuccess(exportPath, $"Inventory JSON exported to {exportPath} ({timingSummary})");
        }
        catch (Exception ex)
        {
            return ExportResult.FromFailure($"Inventory JSON export failed: {ex.Message}");
        }
    }

    /// <summary>
    /// The capture timing covers both the readout and the mapping, and a fresh mapper is built on
    /// each call. Cancellation is checked once, after mapping and before serializing. A cancel
    /// requested during capture is therefore only noticed afterwards, and the resulting
    /// OperationCanceledException becomes a failure result in the caller.
    /// </summary>
    private InventoryExportPayload CaptureAndSerializeInventory(CancellationToken cancellationToken)
    {
        var captureStartedAt = Stopwatch.GetTimestamp();
        var readout = captureReadout();
        var mapper = new InventoryExportMapper();
        var profiles = getProfiles();
        var export = mapper.Map(readout, profiles, itemNameResolver);
        var captureElapsed = Stopwatch.GetElapsedTime(captureStartedAt);

        cancellationToken.ThrowIfCancellationRequested();

        var serializeStartedAt = Stopwatch.GetTimestamp();
        var json = JsonSerializer.Serialize(export, JsonOptions);
        var serializationElapsed = Stopwatch.GetElapsedTime(serializeStartedAt);
        return new InventoryExportPayload(export, json, captureElapsed, serializationElapsed);
    }

    /// <summary>
    /// With a missing or whitespace device token the API is never called, and the failure is
    /// recorded straight away.
    /// </summary>
    private async Task<UploadAttemptResult> TryUploadSnapshotAsync(string json, CancellationToken cancellationToken)
    {
        var pairingState = getPairingState();
        if (string.IsNullOrWhiteSpace(pairingState.DeviceToken))
        {
            var message = "Inventory exported locally, but this device is not paired yet.";
            markAuthFailure(message);
            return UploadAttemptResult.FromFailure(message);
        }

        try
        {
            // The store is updated only after the upload completes without throwing, and in this
            // order: auth, then sync, then clearing the staged retainer session. On any failure
            // the session is kept for the next attempt.
            await uploadInventorySnapshotAsync(json, pairingState.DeviceToken!, cancellationToken);
            markSuccessfulAuth();
            markSuccessfulSync();
            clearRetainerCaptureSession();
            return UploadAttemptResult.FromSuccess();
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            var message = "Inventory upload timed out.";
            markAuthFailure(message);
            return UploadAttemptResult.FromFailure(message);
        }
        catch (SoldaviaApiException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            var message = "Inventory upload was rejected. This device needs to be paired again.";
            markAuthFailure(message);
            return UploadAttemptResult.FromFailure(message);
        }
        catch (Exception ex)
        {
            var message = $"Inventory snapshot upload failed: {ex.Message}";
            markAuthFailure(message);
            return UploadAttemptResult.FromFailure(message);
        }
    }

    private static int GetItemCount(SoldaviaInventoryExport export)
    {
        return export.Items.Count;
    }

    private static int GetRetainerCount(SoldaviaInventoryExport export)
    {
        return export.Retainers.Count;
    }

    /// <summary>
    /// Adds up each item's location entries: an item stored in three places plus another in one
    /// place gives 4.
    /// </summary>
    private static int GetLocationCount(SoldaviaInventoryExport export)
    {
        var count = 0;

        foreach (var item in export.Items)
        {
            count += item.Locations.Count;
        }

        return count;
    }

    /// <summary>
    /// The "Item {id}" fallback is used only when the sheet itself is null.
    /// </summary>
    private static string ResolveItemName(uint itemId, IDataManager dataManager)
    {
        return dataManager.GetExcelSheet<Lumina.Excel.Sheets.Item>()?.GetRow(itemId).Name.ToString() ?? $"Item {itemId}";
    }

    /// <summary>
    /// FilePath is set only when a JSON file export succeeds. Upload successes and all failures
    /// leave it null.
    /// </summary>
    public sealed record ExportResult(bool Succeeded, string? FilePath, string Message)
    {
        public static ExportResult FromSuccess(string message)
        {
            return new ExportResult(true, null, message);
        }

        public static ExportResult FromSuccess(string filePath, string message)
        {
            return new ExportResult(true, filePath, message);
        }

        public static ExportResult FromFailure(string message)
        {
            return new ExportResult(false, null, message);
        }
    }

    /// <summary>
    /// Keeps the mapped model next to its JSON so the item, retainer and location counts can be
    /// read without parsing the JSON again.
    /// </summary>
    private sealed record InventoryExportPayload(
        SoldaviaInventoryExport Export,
        string Json,
        TimeSpan CaptureElapsed,
        TimeSpan SerializationElapsed);

    private sealed record UploadAttemptResult(bool Succeeded, string Message)
    {
        public static UploadAttemptResult FromSuccess()
        {
            // On success the message is empty, because the caller builds its own success text.
            return new UploadAttemptResult(true, string.Empty);
        }

        public static UploadAttemptResult FromFailure(string message)
        {
            return new UploadAttemptResult(false, message);
        }
    }
}
