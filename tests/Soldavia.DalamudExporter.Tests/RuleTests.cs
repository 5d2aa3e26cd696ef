using System.Text.Json.Nodes;
using CriticalCommonLib.Services;
using HostStandIn;
using Soldavia.DalamudExporter.Inventory;
using Soldavia.DalamudExporter.Retainers;

namespace Soldavia.DalamudExporter.Tests;

/// <summary>
/// The rules the jobs rest on: what the profile store keeps and refuses, and where a retainer
/// stack's visible tab comes from.
/// </summary>
public sealed class RuleTests
{
    [Fact]
    public void ProfileStoreRefusesSlotsOutsideTheRangeAndKeepsProfilesAcrossLoads()
    {
        var config = Directory.CreateTempSubdirectory("soldavia-test");
        var host = new StandInHost(new FileInfo(typeof(Plugin).Assembly.Location), config, TextWriter.Null, TextWriter.Null);
        var store = new RetainerProfileStore(host);
        var draft = new RetainerProfile { ProfileId = Guid.NewGuid(), FriendlyName = "Alba", ExportIndex = 0, IsActive = true };

        // Slot 0 is refused with this message, and slot 9 is refused below. The refused saves
        // store nothing, so the store still has no profiles.
        Assert.Equal("Retainer slot 0 is not between 1 and 8.", store.SaveProfiles([draft]).Message);
        draft.ExportIndex = 9;
        Assert.False(store.SaveProfiles([draft]).Succeeded);
        Assert.False(store.HasProfiles());

        draft.ExportIndex = 8;
        // A profile with no name that is left inactive still saves, so neither field is required.
        var inactiveUnnamed = new RetainerProfile { ProfileId = Guid.NewGuid(), ExportIndex = 2 };
        Assert.True(store.SaveProfiles([draft, inactiveUnnamed]).Succeeded);
        var capturedAt = DateTimeOffset.UtcNow;
        store.UpdateSyncMetadata(draft.ProfileId, capturedAt, 4);

        // A new store over the same host reads back what was saved and the sync metadata updated
        // after it. The first entry is the draft, which was saved first.
        var reloaded = new RetainerProfileStore(host).GetProfiles()[0];
        Assert.Equal(("Alba", 8, 4), (reloaded.FriendlyName, reloaded.ExportIndex, reloaded.LastCapturedStackCount));
        // The time comes back as a string, and parsing it gives the same instant that was
        // recorded.
        Assert.Equal(capturedAt, DateTimeOffset.Parse(reloaded.LastSyncedAtUtc!));
    }

    [Fact]
    public void PairingResetForgetsTheRequestDeviceIdAndExpiryIsReadFromTheSavedTime()
    {
        var host = new StandInHost(new FileInfo(typeof(Plugin).Assembly.Location), Directory.CreateTempSubdirectory("soldavia-test"), TextWriter.Null, TextWriter.Null);
        var store = new RetainerProfileStore(host);
        var deviceId = store.GetOrCreatePairingRequestDeviceId();
        // The request device id survives into a second store until the pairing state is reset.
        Assert.Equal(deviceId, new RetainerProfileStore(host).GetOrCreatePairingRequestDeviceId());

        // An expiry one second in the past counts as expired, while the unreadable time below does
        // not.
        store.SetPendingPairing("pairing", "CODE", DateTimeOffset.UtcNow.AddSeconds(-1).ToString("O"));
        Assert.True(store.GetPairingState().HasPendingPairingExpired());
        store.SetPendingPairing("pairing", "CODE", "not a time");
        Assert.False(store.GetPairingState().HasPendingPairingExpired());
        store.MarkAuthFailure("rejected");
        // Saving a paired device clears both the pending pairing and the auth error left by the
        // call before it.
        store.SetPairedDevice("session", null, "token", "pairing", "CODE", null);
        Assert.Equal((false, true, null), (store.GetPairingState().HasPendingPairing, store.GetPairingState().HasDeviceToken, store.GetPairingState().LastAuthErrorMessage));

        store.ResetPairingState();

        // After a reset, a new store reads back a default snapshot, and the next call mints a
        // different device id.
        Assert.Equal(new PairingStateSnapshot(), new RetainerProfileStore(host).GetPairingState());
        Assert.NotEqual(deviceId, store.GetOrCreatePairingRequestDeviceId());
    }

    /// <summary>
    /// With both ids nonzero the stacks get tabs 1 and 2. A zero content id or a zero active
    /// retainer leaves both page numbers empty, which joins to ",".
    /// </summary>
    [Theory]
    [InlineData(1001, 3001, "1,2")]
    [InlineData(1001, 0, ",")]
    [InlineData(0, 3001, ",")]
    public void RetainerStacksTakeTheirTabFromTheSortOrderOfTheActiveRetainer(ulong contentId, ulong activeRetainerId, string tabs)
    {
        var host = new StandInHost(new FileInfo(typeof(Plugin).Assembly.Location), Directory.CreateTempSubdirectory("soldavia-test"), TextWriter.Null, TextWriter.Null);
        host.EnterGame(PluginRun.Game(game =>
        {
            game["contentId"] = contentId;
            game["activeRetainerId"] = activeRetainerId;
        }));
        var scanner = new OdrScanner(host, host, host, host, host);
        ((Microsoft.Extensions.Hosting.IHostedService)scanner).StartAsync(CancellationToken.None);
        var reader = new RetainerInventoryReader(host, new RetainerVisiblePageResolver(new CriticalCommonLibRetainerSortOrderSource(scanner, host)));

        var stacks = reader.CaptureCurrentRetainerStacks("Alba");

        // The containers and slots are the same whether or not a tab could be resolved.
        Assert.Equal(["RetainerPage1:0", "RetainerPage2:12"], stacks.Select(stack => $"{stack.ContainerType}:{stack.InventorySlot}"));
        Assert.Equal(tabs, string.Join(',', stacks.Select(stack => stack.PageNumber)));
    }

    [Fact]
    public void OnlyTheFirstFiveTabsOfASortOrderCountAndALaterEntryWins()
    {
        var host = new StandInHost(new FileInfo(typeof(Plugin).Assembly.Location), Directory.CreateTempSubdirectory("soldavia-test"), TextWriter.Null, TextWriter.Null);
        var coords = new JsonArray();
        // At 35 entries per tab, 176 entries fill five tabs and put entry 175 on a sixth.
        for (var i = 0; i < 176; i++)
        {
            // Entry 0 and entry 36 both name page 0 slot 0; entry 175, a sixth tab, names page 1 slot 12.
            coords.Add(new JsonObject { ["slot"] = i is 36 ? 0 : i is 175 ? 12 : 20, ["page"] = i is 175 ? 1 : 0 });
        }

        host.EnterGame(PluginRun.Game(game => game["retainerSortOrders"]!["3001"] = coords));
        var scanner = new OdrScanner(host, host, host, host, host);
        ((Microsoft.Extensions.Hosting.IHostedService)scanner).StartAsync(CancellationToken.None);
        var resolver = new RetainerVisiblePageResolver(new CriticalCommonLibRetainerSortOrderSource(scanner, host));

        // The seeded game state yields a lookup here, so the null case is not expected.
        var lookup = resolver.BuildCurrentLookup()!;

        // Entry 36 lies on tab 36 / 35 + 1 = 2 and overrides entry 0's tab 1 for the same page and
        // slot.
        Assert.Equal(2, lookup[(0, 0)]);
        // Entry 175 would fall on tab 6, which is dropped, so its position never enters the
        // lookup.
        Assert.False(lookup.ContainsKey((1, 12)));
    }
}
