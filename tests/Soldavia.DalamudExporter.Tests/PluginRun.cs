using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Dalamud.Bindings.ImGui;
using HostStandIn;
using Microsoft.AspNetCore.Builder;
using Soldavia.DalamudExporter.Api;
using Soldavia.DalamudExporter.Retainers;
using Soldavia.Service;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Soldavia.DalamudExporter.Tests;

/// <summary>
/// The plugin loaded under the stand-in host as the example host loads it, on the sample game
/// state (changed by the caller where a test needs), with a fresh config folder unless one is given.
/// </summary>
internal sealed class PluginRun : IDisposable
{
    public PluginRun(Action<JsonNode>? changeGame = null, string? configDirectory = null, string? apiBaseAddress = null)
    {
        ConfigDirectory = configDirectory ?? Directory.CreateTempSubdirectory("soldavia-test").FullName;
        Environment.SetEnvironmentVariable(SoldaviaApiClient.BaseAddressVariable, apiBaseAddress ?? "http://127.0.0.1:9/");
        Host = new StandInHost(new FileInfo(typeof(Plugin).Assembly.Location), new DirectoryInfo(ConfigDirectory), Chat, Log);
        Host.EnterGame(Game(changeGame));
        Host.Load(typeof(Plugin));
    }

    public StandInHost Host { get; }

    public StringWriter Chat { get; } = new();

    public StringWriter Log { get; } = new();

    public string ConfigDirectory { get; }

    public static GameState Game(Action<JsonNode>? change = null)
    {
        var game = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "game.json")))!;
        change?.Invoke(game);
        return GameWorld.Parse(game.ToJsonString());
    }

    /// <summary>
    /// A config folder whose saved store the seed has written before any plugin loads it.
    /// </summary>
    public static string SeededConfig(Action<RetainerProfileStore> seed)
    {
        var directory = Directory.CreateTempSubdirectory("soldavia-test");
        seed(new RetainerProfileStore(new StandInHost(new FileInfo(typeof(Plugin).Assembly.Location), directory, TextWriter.Null, TextWriter.Null)));
        return directory.FullName;
    }

    public string Frame() => string.Join('\n', Host.DrawFrame());

    public string Click(string label, int nth = 1)
    {
        ImGui.QueueClick(label, nth);
        return Frame();
    }

    public string Type(string label, int nth, string value)
    {
        ImGui.QueueType(label, nth, value);
        return Frame();
    }

    /// <summary>
    /// Opens the window and saves the given retainers through the setup screen.
    /// </summary>
    public string SaveRetainers(params string[] names)
    {
        Host.UiBuilder.RaiseOpenMainUi();
        for (var i = 0; i < names.Length; i++)
        {
            Click("Add Retainer");
            Type("Display Name", i + 1, names[i]);
        }

        return Click("Save Retainer Mapping");
    }

    public static async Task<T> Eventually<T>(Func<T> read, Func<T, bool> done)
    {
        for (var attempt = 0; attempt < 100 && !done(read()); attempt++)
        {
            await Task.Delay(100);
        }

        return read();
    }

    /// <summary>
    /// Draws frames until one shows the text, as background work such as a status check finishes.
    /// </summary>
    public Task<string> EventuallyDrawn(string text) => Eventually(Frame, frame => frame.Contains(text));

    public void Dispose() => Host.Unload();
}

/// <summary>
/// The replacement web service on 127.0.0.1, on a free port, and what it printed.
/// </summary>
internal sealed class ServiceRun(WebApplication app, StringWriter output) : IAsyncDisposable
{
    public string Output => output.ToString();

    public string BaseAddress => app.Urls.First();

    public static async Task<ServiceRun> StartAsync(int pairingTtlSeconds = 600)
    {
        var output = new StringWriter();
        var app = SoldaviaServiceApp.Build(["--urls", "http://127.0.0.1:0", "--PairingTtlSeconds", pairingTtlSeconds.ToString()], TextWriter.Synchronized(output));
        await app.StartAsync();
        return new ServiceRun(app, output);
    }

    /// <summary>
    /// What the website sends when a signed-in user enters the code.
    /// </summary>
    public async Task<HttpResponseMessage> CompletePairingAsync(string pairingCode)
    {
        using var client = new HttpClient();
        return await client.PostAsJsonAsync($"{BaseAddress}/api/pairing-codes/complete", new { pairingCode, userId = "user-1" });
    }

    public async ValueTask DisposeAsync() => await app.DisposeAsync();
}
