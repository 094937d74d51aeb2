using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Xilium.CefGlue;

namespace Xilium.CefGlue.BrowserProcess.Bridges
{
    public class AppsHostBridge : IDisposable
    {
        private readonly List<IDisposable> disposables;
        private bool isDisposed = false;

        private readonly string appFrameId;
        private readonly IPathFormatter appParentFormatter;
        private IOBridge ioBridge;

        public V8Handler V8Handler { get; }
        public CefFrame Frame { get; }
        public CefBrowser Browser { get; }
        public IPathFormatter PathFormatter { get; }

        public AppsHostBridge(CefFrame frame, CefV8Context context, IPathFormatter parentPathFormatter)
        {
            Frame = frame;
            Browser = frame.Browser;

            disposables = new List<IDisposable>();

            // The app id is the part of the frame name before '|'; fall back to a random id if it is not filesystem-safe.
            string candidate = (frame.Name ?? "").Split('|').FirstOrDefault() ?? "";
            // The empty check comes after Contains, which is fine because an empty candidate
            // contains no invalid characters; either case falls back to a random id. A candidate of
            // dots only ("." or "..") counts as empty, as it would name the apps folder or its parent.
            if (Path.GetInvalidFileNameChars().Any(candidate.Contains) || String.IsNullOrEmpty(candidate.Trim('.')))
            {
                candidate = Guid.NewGuid().ToString("N");
            }
            appFrameId = candidate;
            appParentFormatter = parentPathFormatter;
            PathFormatter = new AppPathFormatter(candidate, parentPathFormatter, sandboxed: false);

            // The V8 global and the handler must be created while this frame's context is entered;
            // the finally block always exits it so the context stack stays balanced when
            // InitializeBridges throws.
            context.Enter();
            try
            {
                CefV8Value global = context.GetGlobal();
                V8Handler = new V8Handler(global, "braroNoNative");

                InitializeBridges(frame);
            }
            finally
            {
                context.Exit();
            }
        }

        protected T RegisterDisposable<T>(T bridge) where T : IDisposable
        {
            disposables.Add(bridge);
            return bridge;
        }

        /// <summary>
        /// Creates the file-system bridge once: with full access for "fullStorage", or confined to the
        /// app folder for "appsStorage". Without either authorization no bridge is created.
        /// </summary>
        public virtual void ApplyAuthorizations(string[] authorizations)
        {
            bool Has(string name) => Array.Exists(authorizations, d =>
                string.Equals(d, name, StringComparison.OrdinalIgnoreCase));

            // Only the first call that yields a bridge takes effect; later calls cannot widen or
            // narrow the access granted.
            if (ioBridge != null) return;

            // When both authorizations are present, "fullStorage" wins and the formatter is not
            // sandboxed.
            var formatter = Has("fullStorage")
                ? new AppPathFormatter(appFrameId, appParentFormatter, sandboxed: false)
                : Has("appsStorage")
                    ? new AppPathFormatter(appFrameId, appParentFormatter, sandboxed: true)
                    : null;

            if (formatter == null) return;

            CefV8Context context = Frame.V8Context;
            // Without a V8 context no bridge is created and ioBridge stays null, so a later call
            // can still create one.
            if (context == null) return;

            context.Enter();
            try
            {
                ioBridge = RegisterDisposable(new IOBridge(Frame, formatter, V8Handler.Bridge, allowHttpRequest: false));
            }
            finally
            {
                context.Exit();
            }
        }

        protected virtual void InitializeBridges(CefFrame frame)
        {
        }

        public void Dispose()
        {
            // Repeated Dispose calls do nothing; a failure in one bridge does not stop the others
            // from being disposed.
            if (!isDisposed)
            {
                foreach (var disposable in disposables)
                {
                    try { disposable.Dispose(); } catch { }
                }
                disposables.Clear();
                isDisposed = true;
            }
        }
    }
}
