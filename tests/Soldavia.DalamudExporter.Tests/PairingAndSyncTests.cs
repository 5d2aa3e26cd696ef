using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Soldavia.DalamudExporter.Api;
using Soldavia.DalamudExporter.Retainers;

namespace Soldavia.DalamudExporter.Tests;

/// <summary>
/// Device pairing and Sync Now against the replacement web service on 127.0.0.1, and the client's
/// handling of each of the service's answers.
/// </summary>
public sealed class PairingAndSyncTests
{
    [Fact]
    public async Task PairingCodeIsRequestedCopiedCheckedPolledAndReset()
    {
        await using var service = await ServiceRun.StartAsync();
        using var run = new PluginRun(apiBaseAddress: service.BaseAddress);
        run.SaveRetainers("Alba");

        // The click's frame and the next one are joined, so the code is found in whichever of the
        // two shows it.
        var frame = run.Click("Request Pairing Code") + run.Frame();
        var code = Regex.Match(frame, "Pairing code ([A-Z0-9]{8}) is ready").Groups[1].Value;
        Assert.Contains("Status: Waiting for pairing completion", frame);
        Assert.Contains($"(clipboard: {code})", run.Click("Copy Pairing Code"));
        run.Click("Check Pairing Status");
        // The check runs in the background, so frames are drawn until the pending answer appears.
        Assert.Contains("Pairing is still pending.", await run.EventuallyDrawn("Pairing is still pending."));
        // A second request while one is pending is refused rather than replacing the first.
        Assert.Contains("A pairing request is already pending.", run.Click("Request Pairing Code") + run.Frame());

        (await service.CompletePairingAsync(code)).EnsureSuccessStatusCode();
        // No Check click follows, so the plugin has to notice the completed pairing on its own
        // while the test waits and draws frames.
        await Task.Delay(TimeSpan.FromSeconds(5.2));
        frame = await run.EventuallyDrawn("Paired successfully.");

        Assert.Contains("Status: Paired", frame);
        Assert.Contains("Paired successfully. Device token stored locally and the plugin is connected.", frame);
        // The device id is 36 characters of lower-case hex and dashes.
        Assert.Matches("Device: [0-9a-f-]{36}", frame);

        run.Click("Reset Pairing State");
        frame = run.Frame();
        Assert.Contains("Status: Not paired", frame);
        Assert.Contains("Local pairing state cleared.", frame);
    }

    [Fact]
    public async Task PairingStatusFailuresEachTellTheUserWhatToDo()
    {
        // A one-second lifetime lets the code expire within the test.
        await using var service = await ServiceRun.StartAsync(pairingTtlSeconds: 1);
        using var run = new PluginRun(apiBaseAddress: service.BaseAddress);
        run.SaveRetainers("Alba");

        run.Click("Request Pairing Code");
        // 1100 ms is past the one-second lifetime, so the next frames see the code as expired.
        await Task.Delay(1100);
        // Two frames are joined because both expiry messages are asserted and may not be drawn in
        // the same frame.
        var frame = run.Frame() + run.Frame();
        Assert.Contains("This pairing code is expired.", frame);
        Assert.Contains("Pairing code expired. Request a new pairing code.", frame);
        run.Click("Check Pairing Status");
        Assert.Contains("Pairing code expired. Request a new pairing code from the plugin.", await run.EventuallyDrawn("from the plugin."));
        Assert.Contains("Status: Not paired", run.Frame());

        // Seeds a pending pairing whose id the service never issued, with an expiry five minutes
        // ahead so it is not already expired locally; each call makes a new folder.
        string Pending() => PluginRun.SeededConfig(store =>
            store.SetPendingPairing("no-such-pairing", "ABCDEFGH", DateTimeOffset.UtcNow.AddMinutes(5).ToString("O")));
        using var unknown = new PluginRun(configDirectory: Pending(), apiBaseAddress: service.BaseAddress);
        unknown.SaveRetainers("Alba");
        unknown.Click("Check Pairing Status");
        Assert.Contains("Pairing code was not found.", await unknown.EventuallyDrawn("Pairing code was not found."));
        Assert.Contains("Status: Not paired", unknown.Frame());

        // A service that never answers keeps the status check off the frame.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        // Port 0 picks a free port; the listener is never accepted from, so connections open but
        // get no reply.
        using var waiting = new PluginRun(configDirectory: Pending(), apiBaseAddress: $"http://{silent.LocalEndpoint}");
        var watch = Stopwatch.StartNew();
        waiting.SaveRetainers("Alba");
        waiting.Frame();
        // The frame has to return within five seconds even though the request it started hangs.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5), $"frames blocked for {watch.Elapsed}");
        Assert.Contains("Checking pairing status...", await waiting.EventuallyDrawn("Checking pairing status..."));
        silent.Stop();
    }

    [Fact]
    public async Task ATokenClaimedElsewhereAsksForANewCode()
    {
        await using var service = await ServiceRun.StartAsync();
        using var run = new PluginRun(apiBaseAddress: service.BaseAddress);
        run.SaveRetainers("Alba");
        // This label is a different message from the "is ready" text matched in the first test.
        var code = Regex.Match(run.Click("Request Pairing Code") + run.Frame(), "Pairing code: (\\w+)").Groups[1].Value;
        (await service.CompletePairingAsync(code)).EnsureSuccessStatusCode();
        // A store on the run's host reads back the pending pairing id the plugin saved.
        var pending = new RetainerProfileStore(run.Host).GetPairingState();
        // Fetching the status here takes the device token first, so the plugin's own check
        // afterwards finds it claimed.
        Assert.NotNull(new SoldaviaApiClient(service.BaseAddress).GetPairingStatus(pending.PendingPairingId!).DeviceToken);

        run.Click("Check Pairing Status");
        var frame = await run.EventuallyDrawn("already claimed");

        Assert.Contains("the device token was already claimed or is missing. Request a new pairing code.", frame);
        Assert.Contains("Status: Not paired", frame);
    }

    [Fact]
    public async Task SyncNowWarnsAboutUnsyncedRetainersThenUploadsWithTheDeviceToken()
    {
        await using var service = await ServiceRun.StartAsync();
        using var run = new PluginRun(apiBaseAddress: service.BaseAddress);
        run.SaveRetainers("Alba", "Bram");
        var code = Regex.Match(run.Click("Request Pairing Code") + run.Frame(), "Pairing code: (\\w+)").Groups[1].Value;
        (await service.CompletePairingAsync(code)).EnsureSuccessStatusCode();
        run.Click("Check Pairing Status");
        await run.EventuallyDrawn("Status: Paired");
        // Only the open retainer, Alba, is staged, which leaves Bram unsynced for the warning.
        run.Click("Stage Retainer");

        var frame = run.Click("Sync Now");
        Assert.Contains("Some active retainers are not synced in this session.", frame);
        Assert.Contains("* Bram", frame);
        Assert.DoesNotContain("* Alba", frame);
        // Cancel closes the popup without starting a sync.
        run.Click("Cancel");
        Assert.DoesNotContain("=== popup", run.Frame());
        Assert.DoesNotContain("Sync started", run.Chat.ToString());

        run.Click("Sync Now");
        run.Click("Continue Sync Anyway");
        var chat = await PluginRun.Eventually(() => run.Chat.ToString(), c => c.Contains("Inventory sync completed"));

        // The chat message and the service's log line report the same counts for user-1.
        Assert.Contains("Uploaded to Soldavia API: 3 items, 2 retainers, 7 locations", chat);
        Assert.Contains("user=user-1: 3 items, 2 retainers, 7 locations", service.Output);
        frame = run.Frame();
        // After the upload the session count reads 0 of 2, not the 1 of 2 it showed after staging.
        Assert.Contains("Retainers synced this session: 0 of 2", frame);
        Assert.Contains("Last sync:", frame);
    }

    [Fact]
    public async Task SyncWithARejectedTokenAsksForPairingAgain()
    {
        await using var service = await ServiceRun.StartAsync();
        // The plugin starts paired with a token the service never issued.
        var config = PluginRun.SeededConfig(store => store.SetPairedDevice("session", "device", "forgotten-token", null, null, null));
        using var run = new PluginRun(configDirectory: config, apiBaseAddress: service.BaseAddress);
        // Opens the window directly, since no retainers are saved through setup.
        run.Host.UiBuilder.RaiseOpenMainUi();

        run.Click("Sync Now");

        var chat = await PluginRun.Eventually(() => run.Chat.ToString(), c => c.Contains("Inventory sync failed"));
        Assert.Contains("[chat error] Inventory sync failed in", chat);
        Assert.Contains("Inventory upload was rejected. This device needs to be paired again.", chat);
        // The rejected token means the service logs no upload.
        Assert.DoesNotContain("[upload]", service.Output);
    }

    [Fact]
    public async Task ClientReadsTheAuthLookupAndTurnsErrorsIntoExceptions()
    {
        await using var service = await ServiceRun.StartAsync();
        var client = new SoldaviaApiClient(service.BaseAddress);

        var first = client.RequestPairingCode("device-1");
        var second = client.RequestPairingCode("device-1");
        // Once a second code is requested for the same device, the first pairing's status answers
        // 409 with PAIRING_CODE_CONFLICT.
        AssertApiError(HttpStatusCode.Conflict, "PAIRING_CODE_CONFLICT", () => client.GetPairingStatus(first.PairingId));

        (await service.CompletePairingAsync(second.PairingCode)).EnsureSuccessStatusCode();
        var paired = client.GetPairingStatus(second.PairingId);

        var me = client.GetPluginAuthMe(paired.DeviceToken!);
        // The auth lookup returns the device, the user who completed pairing and the session id
        // from the status answer.
        Assert.Equal(("device-1", "user-1", paired.PluginSessionId), (me.PluginDeviceId, me.UserId, me.PluginSessionId));
        AssertApiError(HttpStatusCode.Unauthorized, "UNAUTHORIZED", () => client.GetPluginAuthMe("wrong"));

        // A connection failure comes out as HttpRequestException, not SoldaviaApiException.
        Assert.Throws<HttpRequestException>(() => new SoldaviaApiClient("http://127.0.0.1:9").RequestPairingCode("device-1"));
    }

    /// <summary>
    /// Passes only when the call throws an API error with this status and code and a non-blank
    /// message.
    /// </summary>
    private static void AssertApiError(HttpStatusCode status, string code, Action call)
    {
        var error = Assert.Throws<SoldaviaApiException>(call);
        Assert.Equal((status, code), (error.StatusCode, error.Code));
        Assert.False(string.IsNullOrWhiteSpace(error.Message));
    }
}
