// Stand-in for the running game: the game state file the user writes, and the native addon, agent
// and item order structs built from it, which the stand-in services and the plugin read.
using System.Runtime.InteropServices;
using System.Text.Json;
using Dalamud.Game.Agent;
using Dalamud.Game.NativeWrapper;
using FFXIVClientStructs.FFXIV.Client.UI.Misc;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace HostStandIn;

public sealed class GameState
{
    public ulong ContentId { get; set; }

    public List<string> Conditions { get; set; } = new();

    public Dictionary<string, ContainerState> Containers { get; set; } = new();

    /// <summary>
    /// The Item sheet's names by item id; null means there is no sheet.
    /// </summary>
    public Dictionary<uint, string>? ItemNames { get; set; }

    public List<AddonState> Addons { get; set; } = new();

    public ulong ActiveRetainerId { get; set; }

    /// <summary>
    /// The character's retainer sort orders by retainer id: visible slots in order.
    /// </summary>
    public Dictionary<ulong, List<SortCoord>> RetainerSortOrders { get; set; } = new();
}

public sealed record ContainerState(int Size, List<StackState> Items);

public sealed record StackState(uint Slot, uint ItemId, int Quantity, bool Hq);

public sealed record SortCoord(int Slot, int Page);

public sealed record AddonState(
    string Name,
    bool Visible,
    short X,
    short Y,
    ushort Width,
    ushort Height,
    List<string>? Texts,
    List<string>? HiddenTexts,
    List<JsonElement>? AtkValues);

/// <summary>
/// One loaded game state and its native structs. Each addon's text nodes sit in one component, in
/// both its sibling chain and its node list, as the game lays out list components.
/// </summary>
public sealed unsafe class GameWorld : IDisposable
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly List<nint> allocations = new();
    private readonly Dictionary<string, nint> addons = new();
    private readonly Dictionary<int, nint> agents = new();

    public GameWorld(GameState state)
    {
        State = state;
        for (var i = 0; i < state.Addons.Count; i++)
        {
            // Addon ids here are positions in the state file counted from 1, not ids the game
            // allocates.
            addons[state.Addons[i].Name] = (nint)BuildAddon(state.Addons[i], (ushort)(i + 1));
        }

        foreach (var agentId in Enum.GetValues<AgentId>())
        {
            var agent = Alloc<AgentInterface>();
            if (addons.TryGetValue(agentId.ToString(), out var address))
            {
                var addon = (AtkUnitBase*)address;
                agent->IsActive = true;
                agent->AddonReady = addon->IsReady;
                agent->AddonShown = addon->IsVisible;
                agent->AddonId = addon->Id;
            }

            agents[(int)agentId] = (nint)agent;
        }

        ItemOrder = Alloc<ItemOrderModule>();
        ItemOrder->ActiveRetainerId = state.ActiveRetainerId;
    }

    public static GameWorld Current { get; private set; } = new(new GameState());

    public GameState State { get; }

    public ItemOrderModule* ItemOrder { get; }

    public IEnumerable<string> VisibleAddons => State.Addons.Where(addon => addon.Visible).Select(addon => addon.Name);

    public static GameState Parse(string json) => JsonSerializer.Deserialize<GameState>(json, JsonOptions)
        ?? throw new InvalidDataException("The game state file is empty.");

    /// <summary>
    /// Makes the state the running game and frees the previous one's structs.
    /// </summary>
    public static GameWorld Enter(GameState state)
    {
        var previous = Current;
        Current = new GameWorld(state);
        ItemOrderModule.Current = Current.ItemOrder;
        previous.Dispose();
        return previous;
    }

    public AtkUnitBasePtr GetAddon(string name) => new(addons.GetValueOrDefault(name));

    public AgentInterfacePtr GetAgent(int id) => new(agents.GetValueOrDefault(id));

    public void Dispose()
    {
        foreach (var allocation in allocations)
        {
            NativeMemory.Free((void*)allocation);
        }

        allocations.Clear();
    }

    private AtkUnitBase* BuildAddon(AddonState state, ushort id)
    {
        var addon = Alloc<AtkUnitBase>();
        addon->Name = Text(state.Name);
        addon->Id = id;
        addon->X = state.X;
        addon->Y = state.Y;
        // Fixed at 1 here, while the game's addons take their scale from the user's UI settings.
        addon->Scale = 1f;
        addon->IsVisible = state.Visible;
        // Every addon is ready at once here, while the game sets IsReady only after an addon has
        // finished its setup.
        addon->IsReady = true;
        addon->RootNode = Node(Alloc<AtkResNode>(), 1, NodeType.Res, true);
        addon->RootNode->Width = state.Width;
        addon->RootNode->Height = state.Height;

        var component = Alloc<AtkComponentNode>();
        component->Component = Alloc<AtkComponentBase>();
        addon->RootNode->ChildNode = Node(&component->AtkResNode, 2, (NodeType)1001, true);

        var texts = (state.Texts ?? new()).Select(text => (text, true))
            .Concat((state.HiddenTexts ?? new()).Select(text => (text, false)))
            .ToArray();
        var uld = &component->Component->UldManager;
        uld->NodeList = (AtkResNode**)AllocBytes(sizeof(nint) * Math.Max(1, texts.Length));
        uld->NodeListCount = (ushort)texts.Length;
        for (var i = texts.Length - 1; i >= 0; i--)
        {
            var textNode = Alloc<AtkTextNode>();
            textNode->NodeText = Text(texts[i].text);
            var node = Node(&textNode->AtkResNode, (uint)(3 + i), NodeType.Text, texts[i].Item2);
            node->PrevSiblingNode = uld->RootNode;
            uld->RootNode = node;
            uld->NodeList[i] = node;
        }

        var values = state.AtkValues ?? new();
        addon->AtkValuesCount = (ushort)values.Count;
        addon->AtkValues = (AtkValue*)AllocBytes(sizeof(AtkValue) * Math.Max(1, values.Count));
        for (var i = 0; i < values.Count; i++)
        {
            var value = &addon->AtkValues[i];
            switch (values[i].ValueKind)
            {
                case JsonValueKind.String:
                    value->Type = AtkValueType.String;
                    value->String = Text(values[i].GetString()!);
                    break;
                case JsonValueKind.True or JsonValueKind.False:
                    value->Type = AtkValueType.Bool;
                    value->Int = values[i].GetBoolean() ? 1 : 0;
                    break;
                default:
                    value->Type = AtkValueType.Int;
                    value->Int = values[i].GetInt32();
                    break;
            }
        }

        return addon;
    }

    private static AtkResNode* Node(AtkResNode* node, uint id, NodeType type, bool visible)
    {
        node->NodeId = id;
        node->Type = type;
        node->Visible = visible;
        return node;
    }

    private Utf8String Text(string value)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(value + '\0');
        var pointer = (byte*)AllocBytes(bytes.Length);
        bytes.CopyTo(new Span<byte>(pointer, bytes.Length));
        return new Utf8String { StringPtr = pointer };
    }

    private T* Alloc<T>()
        where T : unmanaged => (T*)AllocBytes(sizeof(T));

    private void* AllocBytes(int size)
    {
        var pointer = NativeMemory.AllocZeroed((nuint)size);
        allocations.Add((nint)pointer);
        return pointer;
    }
}
