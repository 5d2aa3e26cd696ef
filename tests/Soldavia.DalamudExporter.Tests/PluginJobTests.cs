using System.Text.Json.Nodes;
using HostStandIn;

namespace Soldavia.DalamudExporter.Tests;

/// <summary>
/// The plugin's jobs as a user runs them under the host, on the sample game state: the retainer
/// menu open for Alba at a summoning bell.
/// </summary>
public sealed class PluginJobTests
{
    [Fact]
    public void LoadRegistersEverythingAndUnloadRemovesIt()
    {
        // Not in a using block, because the test asserts what Dispose leaves behind.
        var run = new PluginRun();
        Assert.Contains("[Startup] pluginVersion=", run.Log.ToString());
        Assert.Contains("[OdrScanner] started", run.Log.ToString());
        // Loading registers at least one item with the host.
        Assert.True(run.Host.RegistrationCount > 0);

        run.Dispose();

        // Unload removes every registration, the command included, so the command after it is no
        // longer handled.
        Assert.Equal(0, run.Host.RegistrationCount);
        Assert.Contains("[OdrScanner] stopped", run.Log.ToString());
        Assert.False(run.Host.ProcessCommand("/soldavia"));
    }

    [Fact]
    public void SoldaviaCommandWithoutKnownTextPrintsNoticeAndUsage()
    {
        using var run = new PluginRun();

        // The bare command prints only the loaded notice and nothing else.
        run.Host.ProcessCommand("/soldavia");
        Assert.Equal("[chat] Soldavia command is loaded.", run.Chat.ToString().Trim());

        // An unknown argument prints usage to chat and writes the raw argument to the log.
        run.Host.ProcessCommand("/soldavia what");
        Assert.Contains("Use /soldavia retainerdebug for support diagnostics.", run.Chat.ToString());
        Assert.Contains("Unknown /soldavia args 'what'", run.Log.ToString());
    }

    [Fact]
    public void RetainerDebugResolvesTheOpenRetainerToItsSlot()
    {
        using var run = new PluginRun();
        run.SaveRetainers("Alba", "Bram");

        // Mixed case and a trailing space still select the retainer debug command.
        run.Host.ProcessCommand("/soldavia RetainerDebug ");

        var chat = run.Chat.ToString();
        Assert.Contains("Detected retainer: Alba", chat);
        Assert.Contains("Retainer bounds valid: True", chat);
        // The position and size come from the SelectString addon in the sample state; since its
        // bounds are valid, a retainer is detected.
        Assert.Contains("- SelectString: exists=True, visible=True, x=400, y=300, width=320, height=200, boundsValid=True", chat);
        Assert.Contains("Detected retainer slot/index: 1", chat);
        Assert.Contains("Resolver outcome: Resolved to slot 1 (Alba).", chat);
        // Slots are compared with the parsed retainer name, so Bram in slot 2 is ruled out.
        Assert.Contains("- Slot 2 (Bram) did not match the parsed retainer name.", chat);
        Assert.Contains("bounds=(400, 300, 320, 200)", run.Log.ToString());
    }

    [Fact]
    public void RetainerDebugAwayFromTheBellDetectsNothing()
    {
        // An empty conditions list clears the condition flag that marks retainer interaction at
        // the bell.
        using var run = new PluginRun(game => game["conditions"] = new JsonArray());
        run.SaveRetainers("Alba");

        run.Host.ProcessCommand("/soldavia retainerdebug");

        var chat = run.Chat.ToString();
        Assert.Contains("Detected retainer: (none)", chat);
        Assert.Contains("- The retainer interaction condition flag is not set.", chat);
        // Without a parsed name the observed texts are matched; none of them is "Alba" alone.
        Assert.Contains("- Slot 1 (Alba) did not match the observed UI text.", chat);
    }

    [Fact]
    public void MainAndSettingsButtonsToggleTheWindowFromSetupToDashboard()
    {
        // The same folder backs two runs, so the second shows what the first saved.
        var config = Directory.CreateTempSubdirectory("soldavia-test").FullName;
        using (var run = new PluginRun(configDirectory: config))
        {
            // The window starts closed.
            Assert.DoesNotContain("Soldavia Inventory Sync", run.Frame());
            run.Host.UiBuilder.RaiseOpenMainUi();
            Assert.Contains("Retainer Setup", run.Frame());
            // The settings button closes the window the main button opened, since the window is
            // already open.
            run.Host.UiBuilder.RaiseOpenConfigUi();
            Assert.DoesNotContain("Soldavia Inventory Sync", run.Frame());
            // After the first save the window switches from setup to the dashboard.
            Assert.Contains("Inventory Sync Dashboard", run.SaveRetainers("Alba") + run.Frame());
        }

        // A fresh load from the saved folder goes straight to the dashboard with the saved
        // retainer.
        using var reloaded = new PluginRun(configDirectory: config);
        reloaded.Host.UiBuilder.RaiseOpenConfigUi();
        var frame = reloaded.Frame();
        Assert.Contains("Inventory Sync Dashboard", frame);
        Assert.Contains("Alba - Not synced", frame);
    }

    [Fact]
    public void RetainerSetupRefusesBadMappingsAndSavesAGoodOne()
    {
        var config = Directory.CreateTempSubdirectory("soldavia-test").FullName;
        using (var run = new PluginRun(configDirectory: config))
        {
            run.Host.UiBuilder.RaiseOpenMainUi();
            run.Click("Add Retainer");
            run.Click("Add Retainer");
            run.Click("Add Retainer");
            run.Type("Display Name", 1, "Alba");
            // A blank name on an active row blocks saving.
            run.Type("Display Name", 2, " ");
            Assert.Contains("Display name is required for active slot 2.", run.Click("Save Retainer Mapping"));

            // Unchecking Active on row 2 drops the name rule for that row.
            run.Click("Active", 2);
            // A slot of 9 is held to 8, the highest accepted value.
            run.Type("Retainer Slot", 2, "9");
            Assert.Contains("Retainer Slot: <8>", run.Frame());
            // Row 3 now takes slot 1, the same slot as row 1, which blocks saving.
            run.Type("Retainer Slot", 3, "1");
            Assert.Contains("Retainer slot 1 is used by more than one retainer.", run.Click("Save Retainer Mapping"));

            run.Click("Remove Retainer", 3);
            // Both remaining rows are saved, including the inactive one with the blank name.
            var saved = run.Click("Save Retainer Mapping") + run.Frame();
            Assert.Contains("Saved 2 retainer profile(s).", saved);
            Assert.Contains("Inventory Sync Dashboard", saved);

            Assert.Contains("Retainer Setup", run.Click("Edit Retainer Profiles") + run.Frame());
            // This edit is not saved before going back to the dashboard.
            run.Type("Display Name", 1, "Changed");
            Assert.Contains("Inventory Sync Dashboard", run.Click("Back to Dashboard") + run.Frame());
        }

        using var reloaded = new PluginRun(configDirectory: config);
        reloaded.Host.UiBuilder.RaiseOpenMainUi();
        reloaded.Click("Edit Retainer Profiles");
        var setup = reloaded.Frame();
        // The reload shows Alba, not Changed, so the unsaved edit was dropped.
        Assert.Contains("Display Name: <Alba>", setup);
        Assert.Contains("Display Name: < >", setup);
        Assert.Contains("[ ] Active", setup);
        Assert.Contains("Retainer Slot: <8>", setup);
    }

    [Fact]
    public void StagingTheOpenRetainerShowsOnTheDashboardAndInTheExport()
    {
        using var run = new PluginRun();
        run.SaveRetainers("Alba", "Bram", "Retainer 3");

        var staged = run.Click("Stage Retainer") + run.Frame();

        Assert.Contains("Current retainer: Alba (Slot 1)", staged);
        Assert.Contains("Assigned capture to Alba (Retainer Slot 1).", staged);
        // Three names are saved, but the count and the export's retainer list include only Alba
        // and Bram.
        Assert.Contains("Retainers synced this session: 1 of 2", staged);
        // The sync time is shown as hh:mm, followed by the number of staged stacks.
        Assert.Matches(@"Alba - Synced \d\d:\d\d - 2 stacks", staged);
        Assert.Contains("(2 stacks)", staged);
        Assert.Contains("Bram - Not synced", staged);

        run.Click("Support & Troubleshooting");
        run.Click("Export Inventory JSON");
        // The export is written next to the plugin assembly.
        var exportPath = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!, "soldavia-inventory-export.json");
        Assert.Contains($"Inventory JSON exported to {exportPath}", run.Chat.ToString());
        var export = JsonNode.Parse(File.ReadAllText(exportPath))!;
        Assert.Equal("[{\"retainerIndex\":1,\"name\":\"Alba\",\"notes\":null},{\"retainerIndex\":2,\"name\":\"Bram\",\"notes\":null}]", export["retainers"]!.ToJsonString());
        var items = export["items"]!.AsArray();
        // Items are listed in ascending item id order.
        Assert.Equal([2, 4650, 5057], items.Select(item => (int)item!["itemId"]!));
        var egg = items[1]!;
        Assert.Equal("Boiled Egg", (string)egg["itemName"]!);
        // The egg's 15 owned equal its 10 HQ plus 5 NQ.
        Assert.Equal((15, 10, 5), ((int)egg["quantityOwned"]!, (int)egg["hqQuantity"]!, (int)egg["nqQuantity"]!));
        // Each location is written as type:page:retainerIndex, with missing values left empty.
        Assert.Equal("character::,saddlebag:2:,retainer:2:1", Locations(egg));
        Assert.Equal("character::,saddlebag:1:,retainer:1:1", Locations(items[2]!));

        static string Locations(JsonNode item) =>
            string.Join(',', item["locations"]!.AsArray().Select(l => $"{l!["locationType"]}:{l["page"]}:{l["retainerIndex"]}"));
    }

    [Fact]
    public void InventoryReadoutAndCapabilityReportShowTheContainersAndFollowRefresh()
    {
        using var run = new PluginRun();
        run.Host.UiBuilder.RaiseOpenMainUi();
        var frame = run.Click("Support & Troubleshooting");

        Assert.Contains("Inventory1 (ID 0): slots=35, occupied=2.", frame);
        Assert.Contains("* slot 4: itemId=4650, baseItemId=4650, quantity=3, hq=yes", frame);
        Assert.Contains("SaddleBag2 (ID 4001): slots=35, occupied=1.", frame);
        Assert.Contains("Crystals (ID 2001): slots=18, occupied=1, accessible=yes, HQ seen=no, NQ seen=yes.", frame);
        // A retainer page the game gives no slots for is reported as inaccessible, with none of
        // either quality seen.
        Assert.Contains("RetainerPage3 (ID 10002): slots=0, occupied=0, accessible=no, HQ seen=no, NQ seen=no.", frame);
        Assert.Contains("IGameInventory exposed no slots for this container in the current context.", frame);
        Assert.Contains("Stable retainerIndex: Not resolved - Observed 2 retainer page container definitions", frame);

        // The new state lacks Crystals, but the readout keeps its earlier result until refreshed.
        run.Host.EnterGame(PluginRun.Game(game => game["containers"]!.AsObject().Remove("Crystals")));
        Assert.Contains("Crystals (ID 2001): slots=18", run.Frame());
        frame = run.Click("Refresh Inventory Readout");
        // After the readout refresh the container reads empty, while the capability report still
        // shows its earlier 18 slots until it is refreshed too.
        Assert.Contains("Crystals (ID 2001): slots=0, occupied=0.", frame);
        Assert.Contains("Crystals (ID 2001): slots=18, occupied=1, accessible=yes", frame);
        Assert.Contains("Crystals (ID 2001): slots=0, occupied=0, accessible=no", run.Click("Refresh Capability Verification"));
    }

    [Fact]
    public void RetainerListInspectorReportsSignalsLifecycleRowsTextsAndAtkValues()
    {
        // Starting with no addons, then entering the sample state, gives one addon lifecycle
        // event.
        using var run = new PluginRun(game => game["addons"] = new JsonArray());
        run.Host.EnterGame(PluginRun.Game());
        run.Host.UiBuilder.RaiseOpenMainUi();
        run.Click("Support & Troubleshooting");

        var frame = run.Click("Refresh Retainer List Inspector");

        Assert.Contains("OccupiedSummoningBell: true", frame);
        Assert.Contains("Addon IsNull=False, IsReady=True, IsVisible=False, Name=RetainerList, Id=2, AtkValuesCount=3", frame);
        Assert.Contains("Agent IsNull=False, IsAgentActive=True, IsAddonReady=True, IsAddonShown=False, AddonId=2", frame);
        Assert.Contains("Addon lifecycle events observed: 1 (last=", frame);
        Assert.Contains("Agent lifecycle events observed: 1 (last=", frame);
        Assert.Contains("Row 2: displayName='Bram', note/comment=Not available, listPosition=2", frame);
        Assert.Contains("retainerNoteOrComment: Unavailable", frame);
        Assert.DoesNotContain("retainerDisplayName", frame);
        Assert.Contains("> Raw RetainerList AtkValues", frame);
        // Clicking the collapsed node expands it to show the raw values.
        frame = run.Click("Raw RetainerList AtkValues");
        Assert.Contains("[0] Int = 2", frame);
        Assert.Contains("[1] String = Alba", frame);

        // Removing the addons again makes a second lifecycle event and leaves the addon null.
        run.Host.EnterGame(PluginRun.Game(game => game["addons"] = new JsonArray()));
        frame = run.Click("Refresh Retainer List Inspector");
        Assert.Contains("Addon lifecycle events observed: 2", frame);
        Assert.Contains("Addon IsNull=True, IsReady=False", frame);
        Assert.Contains("Agent IsNull=False, IsAgentActive=False", frame);
        Assert.Contains("retainerDisplayName: Unavailable in current context", frame);
    }

    [Fact]
    public void NodeWalkRecordsEachVisibleTextOnceAndSkipsHiddenNodes()
    {
        // Marks Chloe's text as hidden on the second addon in the sample state.
        using var run = new PluginRun(game =>
            game["addons"]![1]!["hiddenTexts"] = new JsonArray("Chloe"));
        run.Host.UiBuilder.RaiseOpenMainUi();
        run.Click("Support & Troubleshooting");

        var frame = run.Click("Refresh Retainer List Inspector");

        // Only two visible text nodes are recorded; the hidden one is skipped and leaves no third
        // entry.
        Assert.Contains("[0] depth=2, nodeId=3, type=Text, visible=true", frame);
        Assert.Contains("[1] depth=2, nodeId=4, type=Text, visible=true", frame);
        Assert.DoesNotContain("[2] depth", frame);
        Assert.DoesNotContain("Chloe", frame);
        run.Host.ProcessCommand("/soldavia retainerdebug");
        // The retainer debug output lists Quit but not Sell items among the observed texts.
        Assert.DoesNotContain("Sell items", run.Chat.ToString());
        Assert.Contains("- Quit", run.Chat.ToString());
    }

    [Fact]
    public void OverlaySitsUnderTheRetainerMenuStagesAndNoticesHover()
    {
        using var run = new PluginRun();
        run.SaveRetainers("Alba");
        // The overlay's next window position and pivot are derived from the open retainer menu.
        Assert.Contains("(next window at 406,552 pivot 0,1)", run.Frame());
        Assert.Contains("lifecycle=PreDraw helperWouldRender=True detectedName=Alba", run.Log.ToString());

        // The second button labelled Stage Retainer is clicked here.
        var frame = run.Click("Stage Retainer", 2) + run.Frame();
        Assert.Contains("[chat] Staging the currently open retainer...", run.Chat.ToString());
        Assert.Contains("[chat] Assigned capture to Alba (Retainer Slot 1).", run.Chat.ToString());
        Assert.Contains("Retainers synced this session: 1 of 1", frame);

        // Hovering over two frames produces a single hover notice in chat.
        Dalamud.Bindings.ImGui.ImGui.QueueHover();
        Assert.Contains("(tooltip: Stages the currently open retainer.", run.Frame());
        Dalamud.Bindings.ImGui.ImGui.QueueHover();
        run.Frame();
        Assert.Single(run.Chat.ToString().Split('\n'), line => line.Contains("Soldavia helper hovered"));

        // When the retainer menu is hidden, the overlay is no longer placed.
        run.Host.EnterGame(PluginRun.Game(game => game["addons"]![0]!["visible"] = false));
        Assert.DoesNotContain("next window at", run.Frame());
    }

    [Fact]
    public async Task OverlaySyncWithoutPairingFailsPlainly()
    {
        using var run = new PluginRun();
        run.SaveRetainers("Alba");

        // The third button labelled Sync Now is clicked here; the sync starts, then fails in the
        // background.
        Assert.Contains("Sync started.", run.Click("Sync Now", 3) + run.Frame());

        var chat = await PluginRun.Eventually(() => run.Chat.ToString(), c => c.Contains("Inventory sync failed"));
        // The failure comes from the missing pairing after the local export, not from the
        // unreachable default address.
        Assert.Contains("Inventory sync failed: Inventory upload failed: Inventory exported locally, but this device is not paired yet.", chat);
        Assert.Contains("Inventory exported locally, but this device is not paired yet.", run.Frame());
    }
}
