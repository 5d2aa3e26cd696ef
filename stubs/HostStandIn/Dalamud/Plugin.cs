// Stand-in for Dalamud's plugin API (Dalamud.Plugin, Dalamud.IoC, Dalamud.Interface): only the
// members the plugin calls. StandInHost implements the plugin interface and loads the plugin.
namespace Dalamud.Plugin
{
    public interface IDalamudPlugin : IDisposable
    {
    }

    public interface IDalamudPluginInterface
    {
        FileInfo AssemblyLocation { get; }

        DirectoryInfo ConfigDirectory { get; }

        Dalamud.Interface.UiBuilder UiBuilder { get; }
    }
}

namespace Dalamud.IoC
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PluginServiceAttribute : Attribute
    {
    }
}

namespace Dalamud.Interface
{
    /// <summary>
    /// The installer's main and settings buttons and the per-frame draw call.
    /// </summary>
    public sealed class UiBuilder
    {
        public event Action? Draw;

        public event Action? OpenMainUi;

        public event Action? OpenConfigUi;

        public int HandlerCount =>
            (Draw?.GetInvocationList().Length ?? 0) +
            (OpenMainUi?.GetInvocationList().Length ?? 0) +
            (OpenConfigUi?.GetInvocationList().Length ?? 0);

        public void RaiseDraw() => Draw?.Invoke();

        public void RaiseOpenMainUi() => OpenMainUi?.Invoke();

        public void RaiseOpenConfigUi() => OpenConfigUi?.Invoke();
    }
}

namespace Dalamud.Game.Command
{
    public sealed class CommandInfo
    {
        public CommandInfo(HandlerDelegate handler)
        {
            Handler = handler;
        }

        public delegate void HandlerDelegate(string command, string arguments);

        public HandlerDelegate Handler { get; }

        public string HelpMessage { get; set; } = string.Empty;
    }
}
