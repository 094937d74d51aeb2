using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Xilium.CefGlue.Common.Shared.Helpers
{
    /// <summary>
    /// Monitors smartcard readers through PC/SC and reports tag arrival/removal. One monitor
    /// serves all subscribers; the PC/SC session starts with the first subscriber and stops with
    /// the last, and there is exactly one session at a time.
    /// </summary>
    /// <remarks>
    /// PC/SC already has an observer API, <c>SCardGetStatusChange</c>, which the kernel backs with
    /// a per-context event so a service notices a status change without polling. But it watches one
    /// card reader at a time, so following N readers plus reader arrival and removal means N+2
    /// blocking calls, and the correlation between them (first waiter wins) is left to the caller.
    ///
    /// This class is that caller. It watches the pseudo-reader \\?PnP?\Notification together with
    /// every known reader in one SCardGetStatusChange. That pseudo-reader is PC/SC's PnP interface:
    /// a wait that names it returns when the device list changes, so reader arrival and removal
    /// reuse the same call as tag events instead of running on a second one - two calls competing
    /// for one context is exactly where readers go missing. On a device change the list is refreshed
    /// and the wait restarted with the new set.
    /// </remarks>
    public sealed class PcscMonitor
    {
        // A wait that fails with anything other than timeout or cancellation is retried, since it
        // is usually transient: the service restarted, the card was pulled mid-poll. Only this many
        // in a row are treated as fatal for the context. A successful wait resets the count.
        private const int FailuresBeforeNewContext = 3;

        private readonly IPcscApi _api;
        private readonly TimeSpan _retryDelay;
        private readonly uint _waitTimeoutMs;
        private readonly Action<string> _log;

        private Session _session;

        private readonly object _lock = new object();
        private readonly List<Action<NfcEvent>> _subscribers = new List<Action<NfcEvent>>();

        /// <param name="retryDelay">Pause between failed attempts; two seconds by default.</param>
        /// <param name="waitTimeoutMs">SCardGetStatusChange timeout in ms. <c>INFINITE</c>
        ///   blocks until something changes; a finite value lets the monitor prove liveness
        ///   periodically while no tag or reader changes anything.</param>
        public PcscMonitor(IPcscApi api, TimeSpan? retryDelay = null, uint waitTimeoutMs = 1000,
            Action<string> log = null)
        {
            _api = api;
            _retryDelay = retryDelay ?? TimeSpan.FromSeconds(2);
            _waitTimeoutMs = waitTimeoutMs;
            _log = log ?? (m => Console.Error.WriteLine("[LV_NFC] " + m));
        }

        /// <summary>Subscribe to tag and reader events. Dispose the returned value to unsubscribe;
        /// unsubscribing the last subscriber stops the monitor.</summary>
        public IDisposable Subscribe(Action<NfcEvent> handler)
        {
            lock (_lock)
            {
                _subscribers.Add(handler);
                if (_session == null)
                {
                    // A cancelled session does not resume, so a new first subscriber always gets a fresh one.
                    var session = new Session();
                    _session = session;
                    var thread = new Thread(() => Run(session))
                    {
                        IsBackground = true,
                        Name = "braroNo PC/SC monitor"
                    };
                    thread.Start();
                }
            }
            return new Subscription(this, handler);
        }

        /// <summary>The readers currently known to the monitor, with current tag state.</summary>
        public IReadOnlyList<NfcReaderSnapshot> Readers
        {
            get
            {
                lock (_lock)
                {
                    return _session?.Readers.Values.ToArray() ?? Array.Empty<NfcReaderSnapshot>();
                }
            }
        }

        private void Unsubscribe(Action<NfcEvent> handler)
        {
            lock (_lock)
            {
                _subscribers.Remove(handler);
                if (_subscribers.Count != 0 || _session == null)
                    return;

                // The session is dropped at once, so events from its thread are no longer published
                // and a later subscriber starts a fresh one. Cancellation ends the loop; SCardCancel
                // wakes a wait that is in flight.
                var session = _session;
                _session = null;
                session.Cts.Cancel();
                if (session.Context != IntPtr.Zero)
                    _api.Cancel(session.Context);
            }
        }

        private void Publish(Session session, NfcEvent e)
        {
            Action<NfcEvent>[] snapshot;
            lock (_lock)
            {
                // A stale thread from a session that was stopped and restarted must not leak its
                // events into the new session's subscribers.
                if (!ReferenceEquals(_session, session))
                    return;
                snapshot = _subscribers.ToArray();
            }
            foreach (var handler in snapshot)
            {
                try { handler(e); }
                catch (Exception ex) { _log($"subscriber threw: {ex.Message}"); }
            }
        }

        private void Run(Session session)
        {
            var token = session.Cts.Token;
            while (!token.IsCancellationRequested)
            {
                uint established;
                nint context;
                try { established = _api.EstablishContext(out context); }
                catch (Exception ex) { _log($"SCardEstablishContext failed: {ex.Message}"); (established, context) = (uint.MaxValue, 0); }
                if (established != 0)
                {
                    SyncReaderList(session, Array.Empty<string>());
                    token.WaitHandle.WaitOne(_retryDelay);
                    continue;
                }
                lock (_lock)
                {
                    if (token.IsCancellationRequested)
                    {
                        _api.ReleaseContext(context);
                        break;
                    }
                    session.Context = context;
                }
                try
                {
                    WatchUntilContextLost(session, context, token);
                }
                catch (Exception ex)
                {
                    _log($"monitor loop failed: {ex.Message}");
                }
                finally
                {
                    lock (_lock) { session.Context = IntPtr.Zero; }
                    _api.ReleaseContext(context);
                }
                if (!token.IsCancellationRequested)
                    token.WaitHandle.WaitOne(_retryDelay);
            }
        }

        private void WatchUntilContextLost(Session session, IntPtr context, CancellationToken token)
        {
            var failures = 0;
            // A transient error is logged and retried up to FailuresBeforeNewContext times; after
            // that the context is dead and the caller must tear it down. A retry is backed off by
            // _retryDelay, so a context that fails instantly (absent service) cannot busy-loop.
            bool Failed(uint rc, string call)
            {
                _log($"{call} failed: 0x{rc:X8} ({++failures}/{FailuresBeforeNewContext})");
                if (failures >= FailuresBeforeNewContext)
                    return true;
                token.WaitHandle.WaitOne(_retryDelay);
                return false;
            }
            uint? pnpState = null;
            while (!token.IsCancellationRequested)
            {
                var rc = _api.ListReaders(context, out var names);
                switch (PcscTagEvents.AfterListReaders(rc))
                {
                    case PcscTagEvents.PcscNext.Proceed:
                        if (rc == PcscTagEvents.ErrorNoReadersAvailable)
                            names = Array.Empty<string>();
                        break;
                    case PcscTagEvents.PcscNext.NewContext:
                        return;
                    default:
                        if (!Failed(rc, "SCardListReaders"))
                            continue;
                        return;
                }
                SyncReaderList(session, names);

                var states = new PcscReaderState[names.Count + 1];
                // First: the PnP pseudo-reader, primed from the device-list counter of the previous
                // iteration. Carrying the counter over is what makes this race-free: a device
                // arriving between the refresh above and this wait already differs from the primed
                // value, so the wait returns immediately instead of sleeping through the change.
                states[0] = new PcscReaderState(PcscTagEvents.PnpNotificationReader,
                    pnpState ?? ((uint)names.Count << 16));
                for (int i = 0; i < names.Count; i++)
                    states[i + 1] = new PcscReaderState(names[i],
                        session.LastStates.TryGetValue(names[i], out var last) ? last : PcscTagEvents.StateUnaware);

                var renumerate = false;
                while (!renumerate && !token.IsCancellationRequested)
                {
                    rc = _api.GetStatusChange(context, _waitTimeoutMs, states);
                    switch (PcscTagEvents.AfterStatusChange(rc))
                    {
                        case PcscTagEvents.PcscNext.WaitAgain:
                            failures = 0;
                            continue; // timeout or cancelled: wait again
                        case PcscTagEvents.PcscNext.NewContext:
                            return; // fatal: caller tears the context down
                        case PcscTagEvents.PcscNext.ListReadersAgain:
                            if (Failed(rc, "SCardGetStatusChange"))
                                return;
                            renumerate = true;
                            break;
                        default:
                            failures = 0;
                            for (int i = 1; i < states.Length; i++)
                            {
                                if ((states[i].EventState & PcscTagEvents.StateChanged) == 0)
                                    continue;
                                OnReaderStateChanged(session, context, states[i]);
                                var previous = states[i].EventState & ~PcscTagEvents.StateChanged;
                                session.LastStates[states[i].Reader] = previous;
                                states[i].CurrentState = previous;
                            }
                            if ((states[0].EventState & PcscTagEvents.StateChanged) != 0)
                            {
                                // The new counter primes the next wait.
                                pnpState = states[0].EventState & ~PcscTagEvents.StateChanged;
                                renumerate = true; // device arrived or left
                            }
                            break;
                    }
                }
            }
        }

        private void OnReaderStateChanged(Session session, IntPtr context, PcscReaderState state)
        {
            // A tag that stayed present while the event counter advanced is reported as
            // removed-then-arrived, an over-dispatch instead of a missed removal.
            switch (PcscTagEvents.Classify(state.CurrentState, state.EventState))
            {
                case PcscTagEvents.TagChange.Arrived:
                    OnTagArrived(session, context, state);
                    break;
                case PcscTagEvents.TagChange.Removed:
                    OnTagRemoved(session, state.Reader);
                    break;
                case PcscTagEvents.TagChange.Replaced:
                    OnTagRemoved(session, state.Reader);
                    OnTagArrived(session, context, state);
                    break;
            }
        }

        private void OnTagArrived(Session session, IntPtr context, PcscReaderState state)
        {
            // Only contactless tags are reported; nobody is handed an unusable contact event.
            if (!PcscTagEvents.IsContactlessAtr(state.Atr, state.Atr.Length))
                return;

            var atrHex = PcscTagEvents.ToHex(state.Atr, state.Atr.Length);
            TagRead identity;
            using (var channel = _api.Connect(context, state.Reader))
            {
                identity = channel != null ? NfcTagReader.Read(channel, state.Atr) : new TagRead(null, null);
            }
            var uidHex = identity.Uid;
            var ndefHex = identity.Ndef != null ? PcscTagEvents.ToHex(identity.Ndef, identity.Ndef.Length) : null;

            lock (_lock)
            {
                session.Readers[state.Reader] = new NfcReaderSnapshot(state.Reader, uidHex, atrHex, true, ndefHex);
            }
            Publish(session, new NfcEvent("tagPresent", state.Reader, uidHex, atrHex, ndefHex));
        }

        private void OnTagRemoved(Session session, string reader)
        {
            lock (_lock)
            {
                if (!session.Readers.TryGetValue(reader, out var existing) || !existing.HasTag)
                    return;
                session.Readers[reader] = new NfcReaderSnapshot(reader, null, null, false, null);
            }
            Publish(session, new NfcEvent("tagRemoved", reader, null, null, null));
        }

        private void SyncReaderList(Session session, IReadOnlyList<string> names)
        {
            List<string> added;
            List<(string Name, bool HadTag)> removed;
            lock (_lock)
            {
                added = names.Where(n => !session.Readers.ContainsKey(n)).ToList();
                removed = session.Readers.Values.Where(r => !names.Contains(r.Name))
                    .Select(r => (Name: r.Name, HadTag: r.HasTag)).ToList();

                foreach (var name in added)
                    session.Readers[name] = new NfcReaderSnapshot(name, null, null, false, null);
                foreach (var r in removed)
                {
                    session.Readers.Remove(r.Name);
                    session.LastStates.Remove(r.Name);
                }
            }

            foreach (var r in removed)
            {
                if (r.HadTag)
                    Publish(session, new NfcEvent("tagRemoved", r.Name, null, null, null));
                Publish(session, new NfcEvent("readerRemoved", r.Name, null, null, null));
            }

            foreach (var name in added)
                Publish(session, new NfcEvent("readerAdded", name, null, null, null));
        }

        private sealed class Session
        {
            public nint Context { get; set; }
            public CancellationTokenSource Cts { get; } = new CancellationTokenSource();
            public Dictionary<string, NfcReaderSnapshot> Readers { get; } = new Dictionary<string, NfcReaderSnapshot>();
            public Dictionary<string, uint> LastStates { get; } = new Dictionary<string, uint>();
        }

        private sealed class Subscription : IDisposable
        {
            private PcscMonitor _owner;
            private readonly Action<NfcEvent> _handler;

            public Subscription(PcscMonitor owner, Action<NfcEvent> handler)
            {
                _owner = owner;
                _handler = handler;
            }

            public void Dispose()
            {
                var owner = Interlocked.Exchange(ref _owner, null);
                owner?.Unsubscribe(_handler);
            }
        }
    }

    /// <summary>Return-code and event-state vocabulary of the PC/SC loop, kept free of the
    /// platform pinvoke so listing and status-change results stay unit-testable.</summary>
    public static class PcscTagEvents
    {
        // SCARD_STATE_* bits.
        public const uint StateUnaware = 0x0000;
        public const uint StateChanged = 0x0002; // set by SCardGetStatusChange on return
        public const uint StateUnknown = 0x0004;
        public const uint StateUnavailable = 0x0008;
        public const uint StateEmpty = 0x0010;
        public const uint StatePresent = 0x0020;
        public const uint StateMute = 0x0200;

        // Pseudo-reader from PC/SC's PnP interface: watched like a reader, gives the event on
        // device arrival/removal.
        public const string PnpNotificationReader = @"\\?PnP?\Notification";

        // Status-change event counter: the upper 16 bits of the event state.
        public static int EventCount(uint eventState) => (int)(eventState >> 16);

        // SCARD_S_SUCCESS and SCARD_E_* from winscard.h (signed HRESULTs, returned as uint).
        public const uint Success = 0x00000000;
        public const uint ErrorCancelled = 0x80100002;
        public const uint ErrorInvalidHandle = 0x80100003;
        public const uint ErrorInsufficientBuffer = 0x80100008;
        public const uint ErrorUnknownReader = 0x80100009;
        public const uint ErrorTimeout = 0x8010000A;
        public const uint ErrorSharingViolation = 0x8010000B;
        public const uint ErrorSystemCancelled = 0x80100012;
        public const uint ErrorReaderUnavailable = 0x80100017;
        public const uint ErrorNoService = 0x8010001D;
        public const uint ErrorServiceStopped = 0x8010001E;
        public const uint ErrorNoReadersAvailable = 0x8010002E;

        /// <summary>What the loop does after a PC/SC call returns.</summary>
        public enum PcscNext
        {
            /// <summary>The call succeeded (an empty reader list counts): go on.</summary>
            Proceed,
            /// <summary>Only the wait's own bound (timeout/cancel) ended it: the context is alive.</summary>
            WaitAgain,
            /// <summary>Re-enumerate without minting a fresh context.</summary>
            ListReadersAgain,
            /// <summary>The service or the context is gone: tear down and establish a new one.</summary>
            NewContext,
        }

        /// <remarks>
        /// <c>SCARD_E_NO_READERS_AVAILABLE</c> counts as an empty list. An invalid handle, a system
        /// cancel, a missing or stopped service are fatal for the context: the caller must
        /// re-establish instead of re-listing on the dead one. Everything else is retried.
        /// </remarks>
        public static PcscNext AfterListReaders(uint returnCode) => returnCode switch
        {
            Success or ErrorNoReadersAvailable => PcscNext.Proceed,
            var rc when IsContextGone(rc) => PcscNext.NewContext,
            _ => PcscNext.ListReadersAgain,
        };

        /// <remarks>
        /// Cancelled or timeout are the wait's own bound - the caller re-checks its state - while
        /// other errors are handled as in <see cref="AfterListReaders"/>.
        /// </remarks>
        public static PcscNext AfterStatusChange(uint returnCode) => returnCode switch
        {
            Success => PcscNext.Proceed,
            ErrorCancelled or ErrorTimeout => PcscNext.WaitAgain,
            var rc when IsContextGone(rc) => PcscNext.NewContext,
            _ => PcscNext.ListReadersAgain,
        };

        private static bool IsContextGone(uint returnCode) => returnCode switch
        {
            ErrorInvalidHandle or ErrorSystemCancelled or ErrorNoService or ErrorServiceStopped => true,
            _ => false,
        };


        /// <summary>GET_DATA(UID, lc=0) for contactless ISO 14443 targets (CLA FF INS CA P1 P2 LC).
        /// Success replies are a UID followed by SW 9000.</summary>
        public static readonly byte[] GetUidApdu = { 0xFF, 0xCA, 0x00, 0x00, 0x00 };

        /// <remarks>Parse the multi-string SCardListReaders buffer: NUL-terminated names ended by
        /// an empty string, or by the end of the given length. Returned names are copies.</remarks>
        public static IReadOnlyList<string> ParseReaderList(char[] buffer, int length)
        {
            var names = new List<string>();
            if (buffer == null)
                return names;

            // An empty name marks the end of the list.
            var limit = Math.Min(length, buffer.Length);
            var nameStart = 0;
            for (int i = 0; i < limit; i++)
            {
                if (buffer[i] != '\0')
                    continue;

                if (i == nameStart)
                    break;

                names.Add(new string(buffer, nameStart, i - nameStart));
                nameStart = i + 1;
            }
            return names;
        }

        public static bool IsTagPresent(uint eventState) =>
            (eventState & StatePresent) != 0 && (eventState & StateMute) == 0;

        public enum TagChange
        {
            None,
            Arrived,
            Removed,
            /// <summary>Present across the queried state but the event counter advanced.
            /// Surfaced as removed+arrived.</summary>
            Replaced,
        }

        /// <remarks>
        /// Presence is read from the Present bit, and Mute wins so a tag going mute counts as
        /// removed. Arrived/Removed fire only on an actual presence change; a tag present on both
        /// sides with an advanced event counter is Replaced.
        /// </remarks>
        public static TagChange Classify(uint previousState, uint eventState)
        {
            var wasPresent = previousState != 0 && IsTagPresent(previousState);
            var present = IsTagPresent(eventState);
            if (!wasPresent && present)
                return TagChange.Arrived;
            if (wasPresent && !present)
                return TagChange.Removed;
            if (wasPresent && present && EventCount(previousState) != EventCount(eventState))
                return TagChange.Replaced;
            return TagChange.None;
        }

        /// <summary>Hex UID from a GET_DATA(UID) reply. A reply without the 9000 success status
        /// word, empty, or carrying only the status word is ignored (null).</summary>
        public static string UidFromGetDataResponse(byte[] response, int length)
        {
            if (response == null)
                return null;
            // The caller's byte count may exceed the array it handed.
            length = Math.Min(length, response.Length);

            if (length < 3 || response[length - 2] != 0x90 || response[length - 1] != 0x00)
                return null;

            return ToHex(response, length - 2);
        }

        /// <summary>PC/SC ATRs for contactless ISO 14443 targets start 3B 8x 80 01: TS, T0,
        /// interface bytes, category indicator. Contact-interface ATRs are refused.</summary>
        public static bool IsContactlessAtr(byte[] atr, int length)
        {
            if (atr == null)
                return false;
            length = Math.Min(length, atr.Length);

            return length >= 4 && atr[0] == 0x3B && (atr[1] & 0xF0) == 0x80 && atr[2] == 0x80 && atr[3] == 0x01;
        }

        public static string ToHex(byte[] bytes, int length)
        {
            if (bytes == null)
                return "";
            length = Math.Max(0, Math.Min(length, bytes.Length));

            var sb = new StringBuilder(length * 2);
            for (int i = 0; i < length; i++)
                sb.Append(bytes[i].ToString("X2"));
            return sb.ToString();
        }
    }
}
