// Stand-in for Dalamud.Plugin.Services: the services the plugin injects, with only the members it
// calls. StandInHost implements them all from the game state.
using Dalamud.Game.Addon.Lifecycle;
using Dalamud.Game.Addon.Lifecycle.AddonArgTypes;
using Dalamud.Game.Agent;
using Dalamud.Game.Agent.AgentArgTypes;
using Dalamud.Game.ClientState.Conditions;
using Dalamud.Game.Command;
using Dalamud.Game.Inventory;
using Dalamud.Game.NativeWrapper;
using Lumina.Excel;

namespace Dalamud.Plugin.Services;

public interface IGameInventory
{
    ReadOnlySpan<GameInventoryItem> GetInventoryItems(GameInventoryType type);
}

public interface IDataManager
{
    ExcelSheet<T>? GetExcelSheet<T>() where T : struct, IExcelRow<T>;
}

public interface IGameGui
{
    AtkUnitBasePtr GetAddonByName(string name, int index = 1);

    AgentInterfacePtr GetAgentById(int id);
}

public interface ICondition
{
    bool this[ConditionFlag flag] { get; }
}

public interface IAddonLifecycle
{
    delegate void AddonEventDelegate(AddonEvent type, AddonArgs args);

    void RegisterListener(AddonEvent eventType, string addonName, AddonEventDelegate handler);

    void UnregisterListener(AddonEvent eventType, string addonName, AddonEventDelegate handler);
}

public interface IAgentLifecycle
{
    delegate void AgentEventDelegate(AgentEvent type, AgentArgs args);

    void RegisterListener(AgentEvent eventType, AgentId agentId, AgentEventDelegate handler);

    void UnregisterListener(AgentEvent eventType, AgentId agentId, AgentEventDelegate handler);
}

/// <summary>
/// These three interfaces are empty in this stub, while Dalamud's IFramework, IClientState and
/// IGameInteropProvider have members such as the Update event, login events and hook creation.
/// </summary>
public interface IFramework
{
}

public interface IClientState
{
}

public interface IGameInteropProvider
{
}

public interface ICommandManager
{
    bool AddHandler(string command, CommandInfo info);

    bool RemoveHandler(string command);
}

public interface IChatGui
{
    void Print(string message);

    void PrintError(string message);
}

public interface IPluginLog
{
    void Information(string messageTemplate, params object?[] values);

    void Error(Exception? exception, string messageTemplate, params object?[] values);
}

public interface IPlayerState
{
    ulong ContentId { get; }
}
