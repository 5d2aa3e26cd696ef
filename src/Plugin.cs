/*
 * Builds and owns the plugin's inventory, retainer-capture and export services when Dalamud loads
 * it, then hooks them to the UI draw loop, the main/config UI buttons and the /soldavia chat
 * command. The constructor has to run in order: the provenance log first, then the scanner is
 * started and awaited before the retainer sort-order source that reads it is created. One
 * RetainerCaptureSession, one RetainerProfileStore and one ApiClient are shared by the
 * coordinator, capture service, export service, sync-anchor controller and main window. Every
 * frame draws the window system and then the anchor controller. Dispose unhooks events before
 * disposing what they reference.
 */
using System.IO;
using System.Reflection;
using System.Threading;
using CriticalCommonLib.Services;
using Dalamud.Game.Command;
using Dalamud.Interface.Windowing;
using Dalamud.IoC;
using Dalamud.Plugin;
using Dalamud.Plugin.Services;
using Microsoft.Extensions.Hosting;
using Soldavia.DalamudExporter.Api;
using Soldavia.DalamudExporter.Diagnostics;
using Soldavia.DalamudExporter.Export;
using Soldavia.DalamudExporter.Inventory;
using Soldavia.DalamudExporter.Retainers;
using Soldavia.DalamudExporter.Windows;

namespace Soldavia.DalamudExporter;

public sealed class Plugin : IDalamudPlugin
{
    /// <summary>
    /// Registered in the constructor and removed in Dispose through this same constant, so one edit
    /// changes both.
    /// </summary>
    private const string RootCommand = "/soldavia";
    private MainWindow MainWindow { get; }
    private RetainerSyncAnchorController RetainerSyncAnchorController { get; }
    private RetainerListInspector RetainerListInspector { get; }
    /// <summary>
    /// Windows added here are drawn by DrawUi and cleared in Dispose.
    /// </summary>
    public readonly WindowSystem WindowSystem = new("Soldavia.DalamudExporter");
    private RetainerProfileStore RetainerProfileStore { get; }
    private RetainerCaptureService RetainerCaptureService { get; }
    private SoldaviaApiClient ApiClient { get; }
    private IOdrScanner OdrScanner { get; }

    /// <summary>
    /// The constructor and LogStartupProvenance read these statics, so they must already be
    /// populated when construction starts; the null! initializers only silence nullability
    /// warnings.
    /// </summary>
    [PluginService] internal static IDalamudPluginInterface PluginInterface { get; private set; } = null!;
    [PluginService] internal static IGameInventory GameInventory { get; private set; } = null!;
    [PluginService] internal static IDataManager DataManager { get; private set; } = null!;
    [PluginService] internal static IGameGui GameGui { get; private set; } = null!;
    [PluginService] internal static ICondition Condition { get; private set; } = null!;
    [PluginService] internal static IAddonLifecycle AddonLifecycle { get; private set; } = null!;
    [PluginService] internal static IAgentLifecycle AgentLifecycle { get; private set; } = null!;
    [PluginService] internal static IFramework Framework { get; private set; } = null!;
    [PluginService] internal static ICommandManager CommandManager { get; private set; } = null!;
    [PluginService] internal static IChatGui ChatGui { get; private set; } = null!;
    [PluginService] internal static IPluginLog Log { get; private set; } = null!;
    [PluginService] internal static IPlayerState PlayerState { get; private set; } = null!;
    [PluginService] internal static IClientState ClientState { get; private set; } = null!;
    [PluginService] internal static IGameInteropProvider GameInteropProvider { get; private set; } = null!;

    public Plugin()
    {
        LogStartupProvenance();

        // The scanner is started and the call blocks until StartAsync completes, so it is running
        // before the sort-order source below is built on top of it.
        OdrScanner = new OdrScanner(Framework, Log, PlayerState, GameInteropProvider, ClientState);
        ((IHostedService)OdrScanner).StartAsync(CancellationToken.None).GetAwaiter().GetResult();

        var visiblePageResolver = new RetainerVisiblePageResolver(
            new CriticalCommonLibRetainerSortOrderSource(OdrScanner, PlayerState));
        // This single session instance is passed to the inventory coordinator, the capture service
        // and the export service, so all three see the same capture state.
        var captureSession = new RetainerCaptureSession();
        RetainerProfileStore = new RetainerProfileStore(PluginInterface);
        ApiClient = new SoldaviaApiClient(null);
        var inventoryCoordinator = new InventoryReadCoordinator(
            GameInventory,
            captureSession);
        RetainerCaptureService = new RetainerCaptureService(
            new RetainerInventoryReader(GameInventory, visiblePageResolver),
            captureSession,
            RetainerProfileStore);
        RetainerListInspector = new RetainerListInspector(
            GameGui,
            Condition,
            AddonLifecycle,
            AgentLifecycle);
        // The export file sits next to the plugin assembly, in the folder of AssemblyLocation.
        var exportService = new ExportService(
            Path.Combine(PluginInterface.AssemblyLocation.Directory?.FullName, "soldavia-inventory-export.json"),
            inventoryCoordinator,
            DataManager,
            RetainerProfileStore,
            captureSession,
            ApiClient);
        // The anchor controller is not added to WindowSystem; it is drawn directly from DrawUi
        // after the windows.
        RetainerSyncAnchorController = new RetainerSyncAnchorController(
            RetainerCaptureService,
            RetainerProfileStore,
            RetainerListInspector,
            exportService);
        MainWindow = new MainWindow(
            inventoryCoordinator,
            exportService,
            RetainerCaptureService,
            new InventoryCapabilityVerifier(GameInventory),
            RetainerProfileStore,
            RetainerListInspector,
            ApiClient);
        // The window starts closed and only opens through ToggleMainUi, which the UI builder
        // events below call.
        MainWindow.IsOpen = false;
        WindowSystem.AddWindow(MainWindow);

        CommandManager.AddHandler(RootCommand, new CommandInfo(OnCommand)
        {
            HelpMessage = "Open Soldavia support diagnostics and retainer helper tooling."
        });

        PluginInterface.UiBuilder.Draw += DrawUi;
        // Both the main UI and the config UI buttons toggle the same window.
        PluginInterface.UiBuilder.OpenMainUi += ToggleMainUi;
        PluginInterface.UiBuilder.OpenConfigUi += ToggleMainUi;
    }

    /// <summary>
    /// Logs assembly version, informational version, file version, path and the file's last-write
    /// time so a log shows exactly which build was loaded. Each missing attribute logs "unknown",
    /// and an assembly file absent from disk logs "missing" in place of the timestamp, which
    /// otherwise uses the round-trip "O" format.
    /// </summary>
    private static void LogStartupProvenance()
    {
        var assembly = typeof(Plugin).Assembly;
        var version = assembly.GetName().Version?.ToString() ?? "unknown";
        var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown";
        var fileVersion = assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ?? "unknown";
        var assemblyPath = PluginInterface.AssemblyLocation.FullName;

        var assemblyLastWriteUtc = File.Exists(assemblyPath)
            ? File.GetLastWriteTimeUtc(assemblyPath).ToString("O")
            : "missing";
        Log.Information(
            "[Startup] pluginVersion={AssemblyVersion} informationalVersion={InformationalVersion} fileVersion={FileVersion} assemblyPath={AssemblyPath} buildTimestampUtc={BuildTimestampUtc}",
            version,
            informationalVersion,
            fileVersion,
            assemblyPath,
            assemblyLastWriteUtc);
    }

    /// <summary>
    /// Event handlers and the command are removed first so no draw or command callback can reach
    /// windows or services after they are disposed below. The scanner is stopped, blocking until
    /// StopAsync completes, and is then disposed only if it implements IDisposable.
    /// </summary>
    public void Dispose()
    {
        PluginInterface.UiBuilder.Draw -= DrawUi;
        PluginInterface.UiBuilder.OpenMainUi -= ToggleMainUi;
        PluginInterface.UiBuilder.OpenConfigUi -= ToggleMainUi;
        CommandManager.RemoveHandler(RootCommand);
        WindowSystem.RemoveAllWindows();
        MainWindow.Dispose();
        RetainerListInspector.Dispose();
        RetainerCaptureService.Dispose();

        ((IHostedService)OdrScanner).StopAsync(CancellationToken.None).GetAwaiter().GetResult();
        (OdrScanner as IDisposable)?.Dispose();
    }

    /// <summary>
    /// Windows draw first, then the anchor controller, every frame the UI builder raises Draw.
    /// </summary>
    private void DrawUi()
    {
        WindowSystem.Draw();
        RetainerSyncAnchorController.Draw();
    }

    /// <summary>
    /// Arguments are trimmed and compared case-insensitively, so " RetainerDebug " runs the
    /// diagnostics. Empty or whitespace arguments only confirm the command is loaded; any other
    /// text also prints a usage hint and logs the raw arguments.
    /// </summary>
    private void OnCommand(string command, string args)
    {
        var trimmed = args.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            ChatGui.Print("Soldavia command is loaded.");
            return;
        }

        if (!string.Equals(trimmed, "retainerdebug", StringComparison.OrdinalIgnoreCase))
        {
            ChatGui.Print("Soldavia command is loaded.");
            ChatGui.Print("Use /soldavia retainerdebug for support diagnostics.");
            Log.Information("[RetainerDebug] Unknown /soldavia args '{Args}'. Use '/soldavia retainerdebug'.", args);
            return;
        }

        ChatGui.Print("Running retainer debug...");
        // Only active profiles with a non-blank friendly name are passed to both snapshots, so an
        // inactive or unnamed profile can never be reported as the resolved retainer.
        var savedProfiles = RetainerProfileStore.GetProfiles()
            .Where(profile => profile.IsActive)
            .Where(profile => !string.IsNullOrWhiteSpace(profile.FriendlyName))
            .ToArray();
        // The first snapshot reports whether the helper overlay would render and the per-addon
        // visibility and bounds.
        var snapshot = RetainerListInspector.CaptureRetainerDebugSnapshot(savedProfiles);
        ChatGui.Print($"Helper would render: {snapshot.HelperWouldRender}");
        ChatGui.Print(
            "Detected retainer: " + (snapshot.HasDetectedRetainerName ? snapshot.DetectedRetainerName : "(none)"));
        ChatGui.Print($"Retainer bounds valid: {snapshot.HasRetainerBounds}");
        ChatGui.Print("Candidate addon table:");
        foreach (var addon in snapshot.Addons)
        {
            ChatGui.Print(
                $"- {addon.Name}: exists={addon.Exists}, visible={addon.IsVisible}, x={addon.X}, y={addon.Y}, width={addon.Width}, height={addon.Height}, boundsValid={addon.BoundsValid}");
        }

        // The second snapshot covers profile resolution: configured slots, UI text seen on screen,
        // detected name and resolved index.
        var resolution = RetainerListInspector.CaptureRetainerResolutionDebugSnapshot(savedProfiles);
        ChatGui.Print("Retainer profile resolution:");
        ChatGui.Print("Configured profiles:");
        foreach (var profile in resolution.ConfiguredProfiles)
        {
            ChatGui.Print(
                $"- Slot {profile.ExportIndex}: {profile.FriendlyName} (active={profile.IsActive})");
        }

        ChatGui.Print("Observed current UI text:");
        // An empty observed-text list prints "(none)" so the chat output still shows the section
        // was checked.
        if (resolution.ObservedUiTexts.Count == 0)
        {
            ChatGui.Print("- (none)");
        }
        else
        {
            foreach (var text in resolution.ObservedUiTexts)
            {
                ChatGui.Print($"- {text}");
            }
        }

        ChatGui.Print(
            "Detected retainer name: " +
            (string.IsNullOrWhiteSpace(resolution.DetectedRetainerName) ? "(none)" : resolution.DetectedRetainerName));
        ChatGui.Print(
            "Detected retainer slot/index: " +
            (resolution.ResolvedProfileIndex.HasValue ? resolution.ResolvedProfileIndex.Value.ToString() : "(none)"));
        ChatGui.Print("Resolver outcome: " + resolution.ResolverSummary);
        if (resolution.Notes.Count > 0)
        {
            ChatGui.Print("Resolver notes:");
            foreach (var note in resolution.Notes)
            {
                ChatGui.Print($"- {note}");
            }
        }

        // Prints the negation of CanSyncWithoutSavedProfile, so "True" here means a sync needs a
        // resolved profile.
        ChatGui.Print($"RetainerCaptureService sync requires a resolved profile: {!resolution.CanSyncWithoutSavedProfile}");

        // Chat output above is for the user; these log lines repeat the first snapshot with the
        // raw bounds and capture time (round-trip "o" format) for support logs.
        Log.Information("[RetainerDebug] capturedAt={CapturedAtUtc:o}", snapshot.CapturedAtUtc);
        Log.Information(
            "[RetainerDebug] helperWouldRender={HelperWouldRender} hasRetainerBounds={HasRetainerBounds} bounds=({X}, {Y}, {Width}, {Height})",
            snapshot.HelperWouldRender,
            snapshot.HasRetainerBounds,
            snapshot.RetainerBounds.Left,
            snapshot.RetainerBounds.Top,
            snapshot.RetainerBounds.Width,
            snapshot.RetainerBounds.Height);
        Log.Information(
            "[RetainerDebug] detectedRetainerName={DetectedName} hasResolvedProfile={HasResolvedProfile} resolvedProfile={ResolvedProfile}",
            snapshot.HasDetectedRetainerName ? snapshot.DetectedRetainerName : "(none)",
            snapshot.HasResolvedProfile,
            string.IsNullOrWhiteSpace(snapshot.ResolvedProfileName) ? "(none)" : snapshot.ResolvedProfileName);
        // Addon rows are logged one entry each so every addon's bounds can be matched to its name
        // in the log.
        foreach (var addon in snapshot.Addons)
        {
            Log.Information(
                "[RetainerDebug] addon={AddonName} exists={Exists} visible={Visible} bounds=({X}, {Y}, {Width}, {Height}) boundsValid={BoundsValid}",
                addon.Name,
                addon.Exists,
                addon.IsVisible,
                addon.X,
                addon.Y,
                addon.Width,
                addon.Height,
                addon.BoundsValid);
        }
    }

    /// <summary>
    /// Public so the UI builder's OpenMainUi and OpenConfigUi events can call it; each call flips
    /// the window between open and closed.
    /// </summary>
    public void ToggleMainUi()
    {
        MainWindow.Toggle();
    }
}
