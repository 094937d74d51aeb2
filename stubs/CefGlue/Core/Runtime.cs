/*
 * Stand-in for CefRuntime, CefApp, CefRenderProcessHandler, CefTask and CefGlue's CommonCefApp and
 * CustomScheme. ExecuteProcess runs the renderer helper: it connects back to the browser end named
 * by --cef-channel and runs the renderer loop until the channel closes.
 */
using System.Collections.Concurrent;

namespace Xilium.CefGlue
{
    public enum CefThreadId
    {
        UI,
        Renderer,
    }

    public sealed partial class CefMainArgs
    {
        public CefMainArgs(string[] args) => Args = args ?? [];

        public string[] Args { get; }
    }

    public abstract partial class CefTask
    {
        protected abstract void Execute();

        internal void Run() => Execute();
    }

    public abstract partial class CefApp
    {
        protected virtual CefRenderProcessHandler? GetRenderProcessHandler() => null;

        internal CefRenderProcessHandler? RenderProcessHandler => GetRenderProcessHandler();
    }

    public abstract partial class CefRenderProcessHandler
    {
        protected virtual void OnContextCreated(CefBrowser browser, CefFrame frame, CefV8Context context) { }

        protected virtual void OnContextReleased(CefBrowser browser, CefFrame frame, CefV8Context context) { }

        protected virtual bool OnProcessMessageReceived(CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage message) => false;

        internal void ContextCreated(CefBrowser b, CefFrame f, CefV8Context c) => OnContextCreated(b, f, c);
        internal void ContextReleased(CefBrowser b, CefFrame f, CefV8Context c) => OnContextReleased(b, f, c);
        internal bool ProcessMessageReceived(CefBrowser b, CefFrame f, CefProcessId s, CefProcessMessage m) => OnProcessMessageReceived(b, f, s, m);
    }

    public static partial class CefRuntime
    {
        /// <summary>Task runners by thread: the renderer loop registers itself for Renderer.</summary>
        internal static readonly ConcurrentDictionary<CefThreadId, Action<Action, long>> Runners = new();

        public static void Load() { }

        /// <summary>
        /// -1 for the browser process (no --type); the helper's exit code otherwise. A renderer
        /// connects to 127.0.0.1:&lt;--cef-channel&gt; and serves it until it closes.
        /// </summary>
        public static int ExecuteProcess(CefMainArgs args, CefApp? application, IntPtr windowsSandboxInfo)
        {
            string? Switch(string name) => args.Args.FirstOrDefault(a => a?.StartsWith(name + "=") ?? false)?[(name.Length + 1)..];

            var type = Switch("--type");
            if (type is null) return -1;
            if (type != "renderer") return 0;
            if (!int.TryParse(Switch(CefChannel.Switch), out var port)) return 1;
            return CefRendererClient.Run(port, application?.RenderProcessHandler);
        }

        public static bool PostTask(CefThreadId threadId, CefTask task, long delay = 0)
        {
            if (Runners.TryGetValue(threadId, out var runner))
            {
                runner(task.Run, delay);
                return true;
            }
            _ = Task.Delay(TimeSpan.FromMilliseconds(Math.Max(delay, 0))).ContinueWith(_ => task.Run());
            return true;
        }

        /// <summary>Ends the helper processes this process started.</summary>
        public static void Shutdown()
        {
            foreach (var host in CefRenderHost.Started.ToArray()) host.Dispose();
        }
    }
}

namespace Xilium.CefGlue.Common.Shared
{
    /// <summary>
    /// A scheme the app serves itself; crosses to the helper as --custom-scheme=name|domain;...
    /// (the program registers none, so the browser end passes no such switch).
    /// </summary>
    public sealed partial class CustomScheme
    {
        public string SchemeName { get; set; } = "";
        public string DomainName { get; set; } = "";

        public static CustomScheme[] FromCommandLineValue(string value)
            => (value ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Split('|'))
                .Select(p => new CustomScheme { SchemeName = p[0], DomainName = p.Length > 1 ? p[1] : "" })
                .ToArray();
    }

    public partial class CommonCefApp : CefApp
    {
        public CommonCefApp(CustomScheme[]? customSchemes = null) { }
    }
}
