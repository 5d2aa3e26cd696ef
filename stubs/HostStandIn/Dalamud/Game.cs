// Stand-in for Dalamud.Game types: inventory, conditions, addon and agent lifecycle, and the
// native pointer wrappers that IGameGui returns. The container ids are the game's.
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace Dalamud.Game.Inventory
{
    public enum GameInventoryType : ushort
    {
        Inventory1 = 0,
        Inventory2 = 1,
        Inventory3 = 2,
        Inventory4 = 3,
        Crystals = 2001,
        SaddleBag1 = 4000,
        SaddleBag2 = 4001,
        RetainerPage1 = 10000,
        RetainerPage2 = 10001,
        RetainerPage3 = 10002,
        RetainerPage4 = 10003,
        RetainerPage5 = 10004,
        RetainerPage6 = 10005,
        RetainerPage7 = 10006,
    }

    public readonly record struct GameInventoryItem(
        uint InventorySlot,
        uint ItemId,
        int Quantity,
        bool IsHq)
    {
        public uint BaseItemId => ItemId;

        public bool IsEmpty => ItemId == 0;
    }
}

namespace Dalamud.Game.ClientState.Conditions
{
    public enum ConditionFlag
    {
        OccupiedSummoningBell = 50,
    }
}

namespace Dalamud.Game.Addon.Lifecycle
{
    public enum AddonEvent
    {
        PostSetup,
        PreDraw,
        PreFinalize,
    }
}

namespace Dalamud.Game.Addon.Lifecycle.AddonArgTypes
{
    public sealed record AddonArgs(string AddonName);
}

namespace Dalamud.Game.Agent
{
    public enum AgentEvent
    {
        PostShow,
        Hide,
    }

    /// <summary>
    /// Each agent is tied to the addon of the same name in the game state.
    /// </summary>
    public enum AgentId
    {
        RetainerList = 161,
    }
}

namespace Dalamud.Game.Agent.AgentArgTypes
{
    public sealed record AgentArgs(Dalamud.Game.Agent.AgentId AgentId);
}

namespace Dalamud.Game.NativeWrapper
{
    public enum AtkValueType
    {
        Bool = 2,
        Int = 3,
        String = 8,
    }

    public readonly unsafe record struct AtkValuePtr(nint Address)
    {
        private AtkValue* Value => (AtkValue*)Address;

        public AtkValueType ValueType => Value->Type;

        public object? GetValue() => Value->Type switch
        {
            AtkValueType.Bool => Value->Int != 0,
            AtkValueType.Int => Value->Int,
            AtkValueType.String => Value->String.ToString(),
            _ => null,
        };
    }

    public readonly unsafe record struct AtkUnitBasePtr(nint Address)
    {
        private AtkUnitBase* Addon => (AtkUnitBase*)Address;

        public bool IsNull => Address == 0;

        public bool IsReady => Addon->IsReady;

        public bool IsVisible => Addon->IsVisible;

        public string Name => Addon->Name.ToString();

        public ushort Id => Addon->Id;

        public int AtkValuesCount => Addon->AtkValuesCount;

        public IEnumerable<AtkValuePtr> AtkValues
        {
            get
            {
                var values = new List<AtkValuePtr>();
                for (var i = 0; i < Addon->AtkValuesCount; i++)
                {
                    values.Add(new AtkValuePtr((nint)(Addon->AtkValues + i)));
                }

                return values;
            }
        }
    }

    public readonly unsafe record struct AgentInterfacePtr(nint Address)
    {
        private AgentInterface* Agent => (AgentInterface*)Address;

        public bool IsNull => Address == 0;

        public bool IsAgentActive => Agent->IsActive;

        public bool IsAddonReady => Agent->AddonReady;

        public bool IsAddonShown => Agent->AddonShown;

        public ushort AddonId => Agent->AddonId;
    }
}
