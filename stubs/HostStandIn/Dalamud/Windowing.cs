// Stand-in for Dalamud.Interface.Windowing: windows drawn through the text ImGui while open.
using System.Numerics;
using Dalamud.Bindings.ImGui;

namespace Dalamud.Interface.Windowing;

public abstract class Window
{
    protected Window(string name)
    {
        WindowName = name;
    }

    public string WindowName { get; }

    public bool IsOpen { get; set; }

    public WindowSizeConstraints? SizeConstraints { get; set; }

    public void Toggle() => IsOpen = !IsOpen;

    public abstract void Draw();

    public struct WindowSizeConstraints
    {
        public Vector2 MinimumSize { get; set; }

        public Vector2 MaximumSize { get; set; }
    }
}

public sealed class WindowSystem
{
    private readonly List<Window> windows = new();

    public WindowSystem(string? imGuiNamespace = null)
    {
    }

    public void AddWindow(Window window) => windows.Add(window);

    public void RemoveAllWindows() => windows.Clear();

    /// <summary>
    /// Passes no window flags and ignores SizeConstraints, which Dalamud's WindowSystem applies
    /// before each Begin.
    /// </summary>
    public void Draw()
    {
        foreach (var window in windows.Where(window => window.IsOpen))
        {
            if (ImGui.Begin(window.WindowName, ImGuiWindowFlags.None))
            {
                window.Draw();
            }

            ImGui.End();
        }
    }
}
