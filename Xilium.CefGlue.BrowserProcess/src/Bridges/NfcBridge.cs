/*
 * Lets the page list NFC readers and register tag handlers under "nfc" on the parent bridge. The
 * bridge holds at most one monitor subscription. It is created on first use by GetReaders or
 * AddTagHandler, and dropped when the last handler is removed or the bridge is disposed. Each
 * monitor event is posted as a render task, which copies the handlers under the lock and calls
 * each one with the same event object.
 */
using System;
using System.Collections.Generic;
using Xilium.CefGlue.BrowserProcess.Bridges.Nfc;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace Xilium.CefGlue.BrowserProcess.Bridges
{
    /// <summary>
    /// <c>window.nfc</c> — NFC reader state and tag events.
    ///
    /// Events are delivered to every registered handler in one render task
    /// (see <see cref="BaseBridge.PostRenderTask"/>).
    /// </summary>
    public sealed class NfcBridge : BaseBridge
    {
        /// <summary>
        /// Null means no monitor subscription is active; it is read and swapped only under _lock.
        /// </summary>
        private System.IDisposable? _subscription;
        private readonly object _lock = new object();
        /// <summary>
        /// Keys are the GUID strings handed back to JS, which RemoveTagHandler takes as its token.
        /// </summary>
        private readonly Dictionary<Guid, CefV8Value> _handlers = new Dictionary<Guid, CefV8Value>();

        public NfcBridge(CefFrame frame, CefV8Value parentBridge) : base(frame)
        {
            var handler = new V8Handler(parentBridge, "nfc");
            handler.RegisterJsFunction(GetReaders, "GetReaders");
            handler.RegisterJsFunction(AddTagHandler, "AddTagHandler");
            handler.RegisterJsFunction(RemoveTagHandler, "RemoveTagHandler");
        }

        public CefV8Value GetReaders(CefV8Value obj, CefV8Value[] arguments)
        {
            // Subscribing here means reading readers with no handlers keeps the subscription alive
            // until a handler removal empties the dictionary or the bridge is disposed.
            EnsureSubscribed();
            var readers = WinSCardApi.Monitor.Readers;
            var array = CefV8Value.CreateArray(readers.Count);
            for (var i = 0; i < readers.Count; i++)
            {
                var entry = CefV8Value.CreateObject(null, null);
                entry.SetValue("name", CefV8Value.CreateString(readers[i].Name), CefV8PropertyAttribute.None);
                entry.SetValue("tag", !readers[i].HasTag
                    ? CefV8Value.CreateNull()
                    : TagObject(readers[i].TagUid, readers[i].TagAtr, readers[i].TagNdef), CefV8PropertyAttribute.None);
                array.SetValue(i, entry);
            }
            return array;
        }

        public CefV8Value AddTagHandler(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length < 1 || !arguments[0].IsFunction)
            {
                throw new Exception("addTagHandler expects a function");
            }
            var id = Guid.NewGuid();
            lock (_lock)
            {
                // Each call gets a fresh id, so the same function added twice is called twice per
                // event.
                _handlers[id] = arguments[0];
            }
            EnsureSubscribed();
            return CefV8Value.CreateString(id.ToString());
        }

        public CefV8Value RemoveTagHandler(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length < 1 || !arguments[0].IsString ||
                !Guid.TryParse(arguments[0].GetStringValue(), out var id))
            {
                // A missing, non-string or non-GUID argument is ignored rather than thrown.
                return null;
            }
            IDisposable? toStop = null;
            lock (_lock)
            {
                // Only a removal that actually empties the dictionary stops the subscription; an
                // unknown id changes nothing.
                if (_handlers.Remove(id) && _handlers.Count == 0)
                {
                    toStop = _subscription;
                    _subscription = null;
                }
            }
            // The subscription is disposed after the lock is released, so the lock is held only
            // for the swap.
            toStop?.Dispose();
            return null;
        }

        private void EnsureSubscribed()
        {
            lock (_lock)
            {
                // Without the IsDisposed check, a call arriving after teardown would subscribe
                // again.
                if (_subscription == null && !IsDisposed)
                {
                    _subscription = WinSCardApi.Monitor.Subscribe(OnNfcEvent);
                }
            }
        }

        private void OnNfcEvent(NfcEvent e)
        {
            // The event object is built and the handlers are run inside the posted task, not on
            // the thread that raised the event.
            PostRenderTask(_ =>
            {
                CefV8Value[] targets;
                lock (_lock)
                {
                    // Copying to an array lets handlers be added or removed while the callbacks
                    // run.
                    targets = System.Linq.Enumerable.ToArray(_handlers.Values);
                }
                if (targets.Length == 0)
                {
                    return;
                }
                var ev = CefV8Value.CreateObject(null, null);
                ev.SetValue("type", CefV8Value.CreateString(e.Type), CefV8PropertyAttribute.None);
                ev.SetValue("reader", CefV8Value.CreateString(e.Reader), CefV8PropertyAttribute.None);
                // Only tagPresent events carry uid, atr and ndef; other types have just type and
                // reader.
                if (e.Type == "tagPresent")
                {
                    ev.SetValue("uid", e.Uid != null ? CefV8Value.CreateString(e.Uid) : CefV8Value.CreateNull(), CefV8PropertyAttribute.None);
                    // A null atr becomes an empty string, while a null uid or ndef becomes JS
                    // null, matching TagObject.
                    ev.SetValue("atr", CefV8Value.CreateString(e.Atr ?? ""), CefV8PropertyAttribute.None);
                    ev.SetValue("ndef", e.Ndef != null ? CefV8Value.CreateString(e.Ndef) : CefV8Value.CreateNull(), CefV8PropertyAttribute.None);
                }
                var args = new[] { ev };
                for (var i = 0; i < targets.Length; i++)
                {
                    targets[i].ExecuteFunction(null, args);
                }
            });
        }

        private static CefV8Value TagObject(string uid, string atr, string ndef)
        {
            var tag = CefV8Value.CreateObject(null, null);
            tag.SetValue("uid", uid != null ? CefV8Value.CreateString(uid) : CefV8Value.CreateNull(), CefV8PropertyAttribute.None);
            tag.SetValue("atr", CefV8Value.CreateString(atr ?? ""), CefV8PropertyAttribute.None);
            tag.SetValue("ndef", ndef != null ? CefV8Value.CreateString(ndef) : CefV8Value.CreateNull(), CefV8PropertyAttribute.None);
            return tag;
        }

        protected override void Dispose(bool disposing)
        {
            IDisposable? toStop;
            lock (_lock)
            {
                toStop = _subscription;
                _subscription = null;
                // Clearing the handlers makes any render task still pending find no targets and
                // return early.
                _handlers.Clear();
            }
            toStop?.Dispose();
            base.Dispose(disposing);
        }
    }
}
