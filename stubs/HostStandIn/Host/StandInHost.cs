// Stand-in for Dalamud itself: one object serves every plugin service from the running game state,
// sets a plugin's [PluginService] properties, constructs and unloads it, dispatches chat commands,
// draws frames through the text ImGui, and fires the addon and agent lifecycle events.
using System.Reflection;
using System.Text.RegularExpressions;
using Dalamud.Bindings.ImGui;
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.Addon.Lifecycle.AddonArgTypes;
using Dalamud.Game.Agent;
using Dalamud.Game.Agent.AgentArgTypes;
using Dalamud.Game.ClientState.Conditions;
using Dalamud.Game.Command;
using Dalamud.Game.Inventory;
using Dalamud.Game.NativeWrapper;
using Dalamud.Interface;
using Dalamud.IoC;
using Dalamud.Plugin;
using Dalamud.Plugin.Services;
using Lumina.Excel;

namespace HostStandIn;

public sealed partial class StandInHost :
    IDalamudPluginInterface, IGameInventory, IDataManager, IGameGui, ICondition, IAddonLifecycle,
    IAgentLifecycle, IFramework, ICommandManager, IChatGui, IPluginLog, IPlayerState, IClientState,
    IGameInteropProvider
{
    private readonly Dictionary<string, CommandInfo> commands = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(AddonEvent Event, string Name, IAddonLifecycle.AddonEventDelegate Handler)> addonListeners = new();
    private readonly List<(AgentEvent Event, AgentId Agent, IAgentLifecycle.AgentEventDelegate Handler)> agentListeners = new();
    private readonly TextWriter chat;
    private readonly TextWriter log;
    private IDalamudPlugin? plugin;

    public StandInHost(FileInfo assemblyLocation, DirectoryInfo configDirectory, TextWriter chat, TextWriter log)
    {
        AssemblyLocation = assemblyLocation;
        ConfigDirectory = configDirectory;
        this.chat = TextWriter.Synchronized(chat);
        this.log = TextWriter.Synchronized(log);
        ImGui.CreateContext();
    }

    public FileInfo AssemblyLocation { get; }

    public DirectoryInfo ConfigDirectory { get; }

    public UiBuilder UiBuilder { get; } = new();

    /// <summary>
    /// Commands, lifecycle listeners and UI callbacks still registered: all zero after an unload.
    /// </summary>
    public int RegistrationCount => commands.Count + addonListeners.Count + agentListeners.Count + UiBuilder.HandlerCount;

    public ulong ContentId => GameWorld.Current.State.ContentId;

    public bool this[ConditionFlag flag] => GameWorld.Current.State.Conditions.Contains(flag.ToString());

    /// <summary>
    /// Sets the plugin type's [PluginService] properties to this host, then constructs it.
    /// </summary>
    public IDalamudPlugin Load(Type pluginType)
    {
        var services = pluginType
            .GetProperties(BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(property => property.GetCustomAttribute<PluginServiceAttribute>() is not null);
        foreach (var service in services)
        {
            if (!service.PropertyType.IsInstanceOfType(this))
            {
                throw new InvalidOperationException($"No stand-in serves {service.PropertyType.Name}.");
            }

            service.SetValue(null, this);
        }

        // Only a parameterless constructor is used here, while Dalamud can also pass the plugin
        // interface and services as constructor arguments.
        plugin = (IDalamudPlugin)Activator.CreateInstance(pluginType)!;
        return plugin;
    }

    public void Unload()
    {
        plugin?.Dispose();
        plugin = null;
        Information("[Host] unloaded; registrations left: {Count}", RegistrationCount);
    }

    /// <summary>
    /// Replaces the game state, firing setup and show for windows that appear, and finalize and
    /// hide for windows that go.
    /// </summary>
    public void EnterGame(GameState state)
    {
        var before = GameWorld.Current.State.Addons.Select(addon => addon.Name).ToHashSet();
        var after = state.Addons.Select(addon => addon.Name).ToHashSet();
        // Only PreFinalize and PostSetup fire for addons here, while Dalamud also fires PreSetup,
        // the refresh events and others.
        foreach (var gone in before.Except(after))
        {
            FireAddon(AddonEvent.PreFinalize, gone);
            FireAgent(AgentEvent.Hide, gone);
        }

        GameWorld.Enter(state);
        foreach (var appeared in after.Except(before))
        {
            FireAddon(AddonEvent.PostSetup, appeared);
            FireAgent(AgentEvent.PostShow, appeared);
        }
    }

    /// <summary>
    /// One game frame: PreDraw for each visible addon, then the plugin's draw call.
    /// </summary>
    public IReadOnlyList<string> DrawFrame()
    {
        // Only PreDraw fires each frame here, while Dalamud also fires PostDraw after the addon
        // draws.
        foreach (var addon in GameWorld.Current.VisibleAddons.ToArray())
        {
            FireAddon(AddonEvent.PreDraw, addon);
        }

        ImGui.NewFrame();
        UiBuilder.RaiseDraw();
        return ImGui.EndFrame();
    }

    public ReadOnlySpan<GameInventoryItem> GetInventoryItems(GameInventoryType type)
    {
        if (!GameWorld.Current.State.Containers.TryGetValue(type.ToString(), out var container))
        {
            return ReadOnlySpan<GameInventoryItem>.Empty;
        }

        var slots = new GameInventoryItem[container.Size];
        for (var slot = 0; slot < slots.Length; slot++)
        {
            slots[slot] = new GameInventoryItem((uint)slot, 0, 0, false);
        }

        foreach (var stack in container.Items)
        {
            slots[stack.Slot] = new GameInventoryItem(stack.Slot, stack.ItemId, stack.Quantity, stack.Hq);
        }

        return slots;
    }

    public ExcelSheet<T>? GetExcelSheet<T>()
        where T : struct, IExcelRow<T>
    {
        var names = GameWorld.Current.State.ItemNames;
        // Every T gets the same sheet of item names here, while Dalamud returns the sheet for T.
        return names is null ? null : new ExcelSheet<T>(names);
    }

    /// <summary>
    /// The index is ignored here, so a name gives its one addon, while Dalamud uses the index,
    /// counting from 1, to choose among addons that share a name.
    /// </summary>
    public AtkUnitBasePtr GetAddonByName(string name, int index = 1) => GameWorld.Current.GetAddon(name);

    public AgentInterfacePtr GetAgentById(int id) => GameWorld.Current.GetAgent(id);

    public void RegisterListener(AddonEvent eventType, string addonName, IAddonLifecycle.AddonEventDelegate handler)
        => addonListeners.Add((eventType, addonName, handler));

    public void UnregisterListener(AddonEvent eventType, string addonName, IAddonLifecycle.AddonEventDelegate handler)
        => addonListeners.Remove((eventType, addonName, handler));

    public void RegisterListener(AgentEvent eventType, AgentId agentId, IAgentLifecycle.AgentEventDelegate handler)
        => agentListeners.Add((eventType, agentId, handler));

    public void UnregisterListener(AgentEvent eventType, AgentId agentId, IAgentLifecycle.AgentEventDelegate handler)
        => agentListeners.Remove((eventType, agentId, handler));

    public bool AddHandler(string command, CommandInfo info) => commands.TryAdd(command, info);

    public bool RemoveHandler(string command) => commands.Remove(command);

    /// <summary>
    /// Splits "/command args" and calls the command's handler; false when no plugin registered it.
    /// </summary>
    public bool ProcessCommand(string content)
    {
        var separator = content.IndexOf(' ');
        var command = separator < 0 ? content : content[..separator];
        if (!commands.TryGetValue(command, out var info))
        {
            PrintError($"Unknown command: {command}");
            return false;
        }

        info.Handler(command, separator < 0 ? string.Empty : content[(separator + 1)..]);
        return true;
    }

    public void Print(string message) => chat.WriteLine($"[chat] {message}");

    public void PrintError(string message) => chat.WriteLine($"[chat error] {message}");

    public void Information(string messageTemplate, params object?[] values)
        => log.WriteLine($"[log] {Render(messageTemplate, values)}");

    /// <summary>
    /// Only the exception's message is written here, while Dalamud's Serilog log records the whole
    /// exception with its stack trace.
    /// </summary>
    public void Error(Exception? exception, string messageTemplate, params object?[] values)
        => log.WriteLine($"[log error] {Render(messageTemplate, values)} {exception?.Message}");

    /// <summary>
    /// Fills "{Name}" and "{Name:format}" holes in order, as the plugin's structured log does.
    /// </summary>
    private static string Render(string template, object?[] values)
    {
        var next = 0;
        return Hole().Replace(template, match =>
        {
            if (next >= values.Length)
            {
                return match.Value;
            }

            var value = values[next++];
            var format = match.Groups[1].Value;
            return value is IFormattable formattable && format.Length > 0
                ? formattable.ToString(format, null)
                : value?.ToString() ?? "null";
        });
    }

    [GeneratedRegex(@"\{\w+(?::([^}]+))?\}")]
    private static partial Regex Hole();

    private void FireAddon(AddonEvent eventType, string addonName)
    {
        foreach (var listener in addonListeners.Where(l => l.Event == eventType && l.Name == addonName).ToArray())
        {
            listener.Handler(eventType, new AddonArgs(addonName));
        }
    }

    private void FireAgent(AgentEvent eventType, string addonName)
    {
        // Agents are tied to addons here only by name, when an addon's name equals an AgentId
        // member.
        if (!Enum.TryParse<AgentId>(addonName, out var agentId))
        {
            return;
        }

        foreach (var listener in agentListeners.Where(l => l.Event == eventType && l.Agent == agentId).ToArray())
        {
            listener.Handler(eventType, new AgentArgs(agentId));
        }
    }
}
