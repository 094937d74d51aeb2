namespace Xilium.CefGlue.BrowserProcess.Bridges
{
    /// <summary>
    /// A CefTask that runs one Action once. The reference is cleared after running so the captured
    /// state can be collected.
    /// </summary>
    public sealed class ActionTask : CefTask
    {
        Action? action;

        public static void PostTask(CefThreadId threadId, Action action, long delay = 0)
        {
            CefRuntime.PostTask(threadId, new ActionTask(action), delay);
        }

        public ActionTask(Action action)
        {
            this.action = action;
        }

        protected override void Execute()
        {
            try { action?.Invoke(); }
            finally { action = null; }
        }
    }
}
