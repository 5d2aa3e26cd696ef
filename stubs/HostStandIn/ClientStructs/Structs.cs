// Stand-in for FFXIVClientStructs: the addon, node, AtkValue, agent and item order structs that the
// plugin reads, laid out as plain structs in native memory. GameWorld builds them from the game state.
using System.Runtime.InteropServices;
using Dalamud.Game.NativeWrapper;

namespace FFXIVClientStructs.FFXIV.Component.GUI
{
    public enum NodeType : ushort
    {
        Res = 1,
        Text = 3,
    }

    /// <summary>
    /// A null-terminated UTF-8 string in native memory.
    /// </summary>
    public unsafe struct Utf8String
    {
        public byte* StringPtr;

        public override string ToString() => Marshal.PtrToStringUTF8((nint)StringPtr) ?? string.Empty;
    }

    /// <summary>
    /// Component nodes carry a type of 1000 or more, as in the game.
    /// </summary>
    public unsafe struct AtkResNode
    {
        public uint NodeId;
        public NodeType Type;
        public ushort Width;
        public ushort Height;
        public bool Visible;
        public AtkResNode* PrevSiblingNode;
        public AtkResNode* ChildNode;

        public bool IsVisible() => Visible;
    }

    public struct AtkTextNode
    {
        public AtkResNode AtkResNode;
        public Utf8String NodeText;
    }

    public unsafe struct AtkUldManager
    {
        public AtkResNode* RootNode;
        public AtkResNode** NodeList;
        public ushort NodeListCount;
    }

    public struct AtkComponentBase
    {
        public AtkUldManager UldManager;
    }

    public unsafe struct AtkComponentNode
    {
        public AtkResNode AtkResNode;
        public AtkComponentBase* Component;
    }

    public struct AtkValue
    {
        public AtkValueType Type;
        public int Int;
        public Utf8String String;
    }

    public unsafe struct AtkUnitBase
    {
        public Utf8String Name;
        public ushort Id;
        public short X;
        public short Y;
        public float Scale;
        public bool IsVisible;
        public bool IsReady;
        public AtkResNode* RootNode;
        public AtkValue* AtkValues;
        public ushort AtkValuesCount;

        public float GetScaledWidth(bool getScaledWidth) => getScaledWidth ? RootNode->Width * Scale : RootNode->Width;

        public float GetScaledHeight(bool getScaledHeight) => getScaledHeight ? RootNode->Height * Scale : RootNode->Height;
    }

    public struct AgentInterface
    {
        public bool IsActive;
        public bool AddonReady;
        public bool AddonShown;
        public ushort AddonId;
    }
}

namespace FFXIVClientStructs.FFXIV.Client.UI.Misc
{
    public unsafe struct ItemOrderModule
    {
        internal static ItemOrderModule* Current;

        public ulong ActiveRetainerId;

        public static ItemOrderModule* Instance() => Current;
    }
}
