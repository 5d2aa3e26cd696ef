// Stand-in for Dalamud.Bindings.ImGui: a text "renderer". Each frame records what is drawn as lines;
// a click, a typed value or a hover that the user asked for is handed to the next frame's widgets.
using System.Globalization;
using System.Numerics;

namespace Dalamud.Bindings.ImGui;

public enum ImGuiCond
{
    None = 0,
    Always = 1,
}

[Flags]
public enum ImGuiWindowFlags
{
    None = 0,
    NoTitleBar = 1,
    NoResize = 2,
    NoMove = 4,
    NoScrollbar = 8,
    NoCollapse = 32,
    NoDecoration = NoTitleBar | NoResize | NoScrollbar | NoCollapse,
    AlwaysAutoResize = 64,
    NoSavedSettings = 256,
    NoBringToFrontOnFocus = 8192,
    NoNav = 786432,
}

[Flags]
public enum ImGuiHoveredFlags
{
    None = 0,
    AllowWhenBlockedByPopup = 32,
    NoPopupHierarchy = 8,
    AllowWhenDisabled = 1024,
}

[Flags]
public enum ImGuiTreeNodeFlags
{
    None = 0,
    DefaultOpen = 32,
}

public static class ImGui
{
    private static readonly List<string> Lines = new();
    private static readonly List<UserAction> Pending = new();
    private static readonly Dictionary<string, bool> Headers = new();
    private static readonly HashSet<string> OpenPopups = new();
    private static readonly Stack<string> PopupStack = new();
    private static List<UserAction> armed = new();
    private static bool hoverNextFrame;
    private static bool hovered;
    private static int disabledDepth;
    private static bool sameLine;
    private static int lastItemLine = -1;

    /// <summary>
    /// Queues a click for the Nth widget with this label (1 = first) in the next frame.
    /// </summary>
    public static void QueueClick(string label, int nth = 1) => Pending.Add(new UserAction(label, nth, null));

    public static void QueueType(string label, int nth, string value) => Pending.Add(new UserAction(label, nth, value));

    public static void QueueHover() => hoverNextFrame = true;

    /// <summary>
    /// A fresh context: no pending actions, headers and popups closed.
    /// </summary>
    public static void CreateContext()
    {
        Pending.Clear();
        Headers.Clear();
        OpenPopups.Clear();
        PopupStack.Clear();
        hoverNextFrame = false;
    }

    public static void NewFrame()
    {
        Lines.Clear();
        armed = new List<UserAction>(Pending);
        Pending.Clear();
        hovered = hoverNextFrame;
        hoverNextFrame = false;
        disabledDepth = 0;
        sameLine = false;
        lastItemLine = -1;
    }

    public static IReadOnlyList<string> EndFrame()
    {
        foreach (var action in armed.Where(action => !action.Used))
        {
            Lines.Add($"(nothing labelled '{action.Label}' #{action.Nth} took the action)");
        }

        armed.Clear();
        return Lines.ToArray();
    }

    public static void SetNextWindowPos(Vector2 position, ImGuiCond cond, Vector2 pivot)
        => Add($"(next window at {position.X:0.#},{position.Y:0.#} pivot {pivot.X:0.#},{pivot.Y:0.#})");

    /// <summary>
    /// Ignored here, while real ImGui applies this alpha to the next window's background.
    /// </summary>
    public static void SetNextWindowBgAlpha(float alpha)
    {
    }

    /// <summary>
    /// Always returns true here, while real ImGui returns false for a collapsed or clipped window.
    /// </summary>
    public static bool Begin(string name, ImGuiWindowFlags flags)
    {
        Add($"=== window {Visible(name)} ===");
        return true;
    }

    public static void End() => Add("=== end window ===");

    /// <summary>
    /// Always true and records nothing here, while real ImGui opens a child region and returns
    /// false when it is not visible.
    /// </summary>
    public static bool BeginChild(string id, Vector2 size = default, bool border = false, ImGuiWindowFlags flags = ImGuiWindowFlags.None) => true;

    public static void EndChild()
    {
    }

    public static void OpenPopup(string id) => OpenPopups.Add(id);

    public static bool BeginPopupModal(string name, ImGuiWindowFlags flags)
    {
        if (!OpenPopups.Contains(name))
        {
            return false;
        }

        PopupStack.Push(name);
        Add($"=== popup {Visible(name)} ===");
        return true;
    }

    public static void CloseCurrentPopup() => OpenPopups.Remove(PopupStack.Peek());

    public static void EndPopup()
    {
        PopupStack.Pop();
        Add("=== end popup ===");
    }

    /// <summary>
    /// Hover here is one frame-wide flag set by QueueHover, so every window and item gives the same
    /// answer, while real ImGui tests the mouse position.
    /// </summary>
    public static bool IsWindowHovered(ImGuiHoveredFlags flags) => hovered;

    public static bool IsItemHovered(ImGuiHoveredFlags flags) => hovered;

    public static void SetTooltip(string text) => Lines.Add($"(tooltip: {text})");

    public static void SetClipboardText(string text) => Lines.Add($"(clipboard: {text})");

    public static void TextUnformatted(string text) => Add(text);

    public static void TextWrapped(string text) => Add(text);

    public static void TextDisabled(string text) => Add(text);

    public static void BulletText(string text) => Add($"* {text}");

    public static void Spacing()
    {
    }

    public static void Separator() => Add("----");

    public static void SameLine() => sameLine = true;

    public static void Dummy(Vector2 size)
    {
    }

    /// <summary>
    /// A fixed value here, while real ImGui derives it from the font size and item spacing.
    /// </summary>
    public static float GetTextLineHeightWithSpacing() => 17f;

    /// <summary>
    /// The ID stack does nothing here, because widgets are matched by their visible label and Nth
    /// count, not by ImGui ids.
    /// </summary>
    public static void PushID(int id)
    {
    }

    public static void PushID(string id)
    {
    }

    public static void PopID()
    {
    }

    public static void BeginDisabled() => disabledDepth++;

    public static void EndDisabled() => disabledDepth--;

    public static bool Button(string label, Vector2 size = default)
    {
        var clicked = Take(label) is not null;
        Add(disabledDepth > 0 ? $"[{Visible(label)}] (disabled)" : $"[{Visible(label)}]");
        return clicked && disabledDepth == 0;
    }

    public static bool Checkbox(string label, ref bool value)
    {
        var clicked = Take(label) is not null && disabledDepth == 0;
        value ^= clicked;
        Add($"[{(value ? "x" : " ")}] {Visible(label)}");
        return clicked;
    }

    public static bool InputText(string label, ref string value, uint maxLength)
    {
        var typed = Take(label)?.Value;
        if (typed is not null)
        {
            value = typed.Length > maxLength ? typed[..(int)maxLength] : typed;
        }

        Add($"{Visible(label)}: <{value}>");
        return typed is not null;
    }

    public static bool InputInt(string label, ref int value)
    {
        var typed = Take(label)?.Value;
        var changed = int.TryParse(typed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number);
        if (changed)
        {
            value = number;
        }

        Add($"{Visible(label)}: <{value}>");
        return changed;
    }

    public static bool CollapsingHeader(string label, ImGuiTreeNodeFlags flags = ImGuiTreeNodeFlags.None)
    {
        var open = Headers.GetValueOrDefault(label, flags.HasFlag(ImGuiTreeNodeFlags.DefaultOpen));
        if (Take(label) is not null)
        {
            open = !open;
        }

        Headers[label] = open;
        Add($"{(open ? "v" : ">")} {Visible(label)}");
        return open;
    }

    private static string Visible(string label)
    {
        var hidden = label.IndexOf("##", StringComparison.Ordinal);
        return hidden < 0 ? label : label[..hidden];
    }

    private static UserAction? Take(string label)
    {
        foreach (var action in armed.Where(action => !action.Used && action.Label == Visible(label)))
        {
            if (++action.Seen == action.Nth)
            {
                action.Used = true;
                return action;
            }
        }

        return null;
    }

    /// <summary>
    /// After SameLine the item joins the line of the item drawn before it.
    /// </summary>
    private static void Add(string line)
    {
        if (sameLine && lastItemLine >= 0)
        {
            Lines[lastItemLine] += "  " + line;
        }
        else
        {
            Lines.Add(line);
            lastItemLine = Lines.Count - 1;
        }

        sameLine = false;
    }

    private sealed class UserAction(string label, int nth, string? value)
    {
        public string Label { get; } = label;

        public int Nth { get; } = nth;

        public string? Value { get; } = value;

        public int Seen { get; set; }

        public bool Used { get; set; }
    }
}
