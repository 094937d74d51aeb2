using System;
using System.Threading;
using System.Threading.Tasks;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace Xilium.CefGlue.BrowserProcess.Bridges
{
    /// <summary>
    /// window.ndi — NDI video/audio output fed from the page.
    ///
    /// The native runtime is loaded only at Start. The other methods report
    /// problems by returning false rather than throwing into JS.
    /// </summary>
    public sealed class NdiBridge : BaseBridge
    {
        /// <summary>
        /// The handler must stay referenced for the bridge's lifetime, since the JS functions below
        /// are bound through it.
        /// </summary>
        private readonly V8Handler handler;
        // Written from JS callbacks, the start task and the dispose path; every
        // use re-reads it.
        private volatile Session? session;
        // Bumped by every Stop/dispose while a start is outstanding; a start whose
        // generation no longer matches aborts and disposes what it built.
        private int generation;
        // One start at a time.
        private readonly object gate = new object();
        // The last background disposal, so a start right after stop can wait for it.
        private volatile Task disposing = Task.CompletedTask;

        public NdiBridge(CefFrame frame, CefV8Value parentBridge) : base(frame)
        {
            handler = new V8Handler(parentBridge, "ndi");

            handler.RegisterJsFunction(Start, "Start");
            handler.RegisterJsFunction(Open, "Open");
            handler.RegisterJsFunction(Close, "Close");
            handler.RegisterJsFunction(SendVideo, "SendVideo");
            handler.RegisterJsFunction(SendAudio, "SendAudio");
            handler.RegisterJsFunction(IsRunning, "IsRunning");
            handler.RegisterJsFunction(Stop, "Stop");
            handler.RegisterJsFunction(Rearm, "Rearm");
        }

        /// <summary>
        /// Resolves to one of "ready", "dryRun", "crashed", "runtimeMissing", "initFailed" or
        /// "stopped"; a repeated call while a session exists resolves to the current session's
        /// status without building another.
        /// </summary>
        private CefV8Value Start(CefV8Value obj, CefV8Value[] arguments)
        {
            // Snapshot before any wait: a stop() landing meanwhile bumps the generation.
            var startedAt = Volatile.Read(ref generation);
            return ExecutePromise(async ct =>
            {
                var status = await Task.Run(() => StartSession(startedAt), ct); // Off the UI thread.
                return () => CefV8Value.CreateString(status);
            });
        }

        /// <summary>The synchronous half of Start; returns the resulting status.</summary>
        private string StartSession(int startedAt)
        {
            lock (gate)
            {
                var existing = session;
                if (existing != null) // Idempotent for the current session.
                {
                    return existing.DryRun ? "dryRun" : "ready";
                }
                // stop() returns before the background disposal finishes, so a
                // start right after has to wait for that to end or the new session
                // is built under the old one.
                disposing.Wait(TimeSpan.FromSeconds(15));

                if (NdiCrashGuard.Shared.Tripped)
                {
                    // The galtaro crashed during an earlier NDI session.
                    Console.WriteLine("[NDI] not started: the galtaro crashed during an earlier NDI session (turn the NDI output off and on again to retry)");
                    return "crashed";
                }
                // Dry run is chosen by a marker file next to the executable or by the environment
                // variable set to exactly "1"; it never loads the native runtime and never sets a
                // crash-guard mark.
                var dryRun = System.IO.File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, "ndi-dryrun")) ||
                             Environment.GetEnvironmentVariable("BRARONO_NDI_DRYRUN") == "1";
                NdiCountingBackend? counting = null;
                INdiBackend backend;
                string? mark = null;
                if (dryRun)
                {
                    counting = new NdiCountingBackend();
                    backend = counting;
                }
                else
                {
                    // The mark is set before the runtime loads, so a crash during initialisation
                    // also trips the guard on the next start.
                    mark = NdiCrashGuard.Shared.MarkActive();
                    var status = NdiRuntime.Initialize();
                    if (status != NdiStatus.Ok)
                    {
                        // Every exit after MarkActive must clear the mark, or a plain failure
                        // would later read as a crash.
                        NdiCrashGuard.MarkInactive(mark);
                        return status == NdiStatus.RuntimeNotFound ? "runtimeMissing" : "initFailed";
                    }
                    backend = NdiRuntime.Backend();
                }
                // First check: stop() arrived while the runtime was loading, before anything that
                // needs disposal had been built.
                if (startedAt != Volatile.Read(ref generation)) // stop() landed while we were probing
                {
                    NdiCrashGuard.MarkInactive(mark);
                    return "stopped";
                }
                var output = new NdiOutput(backend);
                // The tally file is rewritten every 2 seconds, starting 2 seconds after start,
                // until the session is disposed.
                Timer? counts = counting == null ? null : new Timer(
                    _ => WriteCounts(counting, output), null, 2000, 2000);
                var created = new Session(output, dryRun, mark, counts);
                session = created;
                // Second check: stop() ran after the first check but may have missed the session
                // just published; the compare-exchange ensures only one of Detach or this path
                // disposes it.
                if (startedAt != Volatile.Read(ref generation) &&
                    Interlocked.CompareExchange(ref session, null, created) == created) // stop() raced past the first check
                {
                    disposing = Task.Run(created.Dispose);
                    return "stopped";
                }
                return dryRun ? "dryRun" : "ready";
            }
        }

        /// <summary>
        /// Runs on a timer thread; file errors are swallowed so a locked or read-only temp folder
        /// cannot crash the process.
        /// </summary>
        private static void WriteCounts(NdiCountingBackend counting, NdiOutput output)
        {
            try
            {
                var lines = new System.Collections.Generic.List<string>
                {
                    $"{DateTime.UtcNow:O} dropped={output.Dropped}",
                };
                foreach (var (name, (video, audio)) in counting.Counts)
                {
                    lines.Add($"{name} video={video} audio={audio}");
                }
                System.IO.File.WriteAllLines(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "brarono-ndi-dryrun.txt"), lines);
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Doubles are rejected, so a fractional JS number fails the check even when integral
        /// ranges would fit.
        /// </summary>
        private static bool IsNumber(CefV8Value v) => v.IsUInt || v.IsInt;

        /// <summary>
        /// Falls back when the argument is missing or not an integer; for example a missing
        /// frame-rate numerator gives 30000 over a denominator default of 1000, that is 30 fps.
        /// </summary>
        private static int IntArg(CefV8Value[] arguments, int index, int fallback) =>
            arguments.Length > index && IsNumber(arguments[index]) ? arguments[index].GetIntValue() : fallback;

        private CefV8Value Open(CefV8Value obj, CefV8Value[] arguments)
        {
            var current = session;
            // Arguments are an id, a name, then optional group, clock in milliseconds and audio
            // flag; missing optional values become null, null and false.
            if (current == null || arguments.Length < 2 || !IsNumber(arguments[0]) || !arguments[1].IsString)
            {
                return CefV8Value.CreateBool(false);
            }
            string? group = arguments.Length >= 3 && arguments[2].IsString ? arguments[2].GetStringValue() : null;
            var clock = arguments.Length >= 4 && (arguments[3].IsDouble || IsNumber(arguments[3]))
                ? (double?)(arguments[3].GetDoubleValue() / 1000.0) // Milliseconds arrive from JS.
                : null;
            var audio = arguments.Length >= 5 && arguments[4].IsBool && arguments[4].GetBoolValue();
            return CefV8Value.CreateBool(current.Output.Open(arguments[0].GetUIntValue(), arguments[1].GetStringValue(), group, clock, audio));
        }

        private CefV8Value Close(CefV8Value obj, CefV8Value[] arguments)
        {
            var current = session;
            if (current == null || arguments.Length < 1 || !IsNumber(arguments[0]))
            {
                return CefV8Value.CreateBool(false);
            }
            return CefV8Value.CreateBool(current.Output.Close(arguments[0].GetUIntValue()));
        }

        /// <summary>
        /// The optional used-byte count only shrinks the view: a count larger than the buffer is
        /// clamped to the buffer length, and zero or negative leaves the full length.
        /// </summary>
        private static bool TryBuffer(CefV8Value value, CefV8Value? used, out IntPtr data, out int length)
        {
            data = IntPtr.Zero;
            length = 0;
            if (!value.IsArrayBuffer) return false;
            long available = (long)value.GetArrayBufferByteLength();
            if (used != null && IsNumber(used) && used.GetIntValue() > 0)
            {
                available = Math.Min(available, used.GetIntValue());
            }
            // Empty buffers and anything over 64 MiB are refused; the cap also keeps the later
            // cast to int from overflowing.
            if (available <= 0 || available > 64L * 1024 * 1024) return false;
            data = value.GetArrayBufferData();
            length = (int)available;
            return data != IntPtr.Zero;
        }

        private CefV8Value SendVideo(CefV8Value obj, CefV8Value[] arguments)
        {
            var current = session;
            // Argument order is id, buffer, width, height, FourCC string, stride, optional used
            // bytes, frame-rate numerator, denominator and timecode.
            if (current == null || arguments.Length < 6 ||
                !IsNumber(arguments[0]) || !arguments[4].IsString)
            {
                return CefV8Value.CreateBool(false);
            }
            if (!TryBuffer(arguments[1], arguments.Length > 6 ? arguments[6] : null, out var data, out var length))
            {
                return CefV8Value.CreateBool(false);
            }
            var four = arguments[4].GetStringValue();
            // The FourCC must be exactly four characters; any other length is rejected before
            // conversion.
            if (four.Length != 4)
            {
                return CefV8Value.CreateBool(false);
            }
            var format = new NdiVideoFormat(
                IntArg(arguments, 2, 0),
                IntArg(arguments, 3, 0),
                NdiFrames.FourCC(four),
                IntArg(arguments, 5, 0),
                IntArg(arguments, 7, 30000),
                IntArg(arguments, 8, 1000));
            var timecode = arguments.Length > 9 && (arguments[9].IsDouble || IsNumber(arguments[9]))
                ? (double?)arguments[9].GetDoubleValue()
                : null;
            // NaN and infinities from JS are treated as no timecode.
            if (timecode is { } t && !double.IsFinite(t)) timecode = null;
            return CefV8Value.CreateBool(current.Output.SendVideo(arguments[0].GetUIntValue(), data, length, format, timecode));
        }

        private CefV8Value SendAudio(CefV8Value obj, CefV8Value[] arguments)
        {
            var current = session;
            // Argument order is id, buffer, then three format integers and an optional used-byte
            // count.
            if (current == null || arguments.Length < 5 || !IsNumber(arguments[0]))
            {
                return CefV8Value.CreateBool(false);
            }
            if (!TryBuffer(arguments[1], arguments.Length > 5 ? arguments[5] : null, out var data, out var length))
            {
                return CefV8Value.CreateBool(false);
            }
            var format = new NdiAudioFormat(IntArg(arguments, 2, 0), IntArg(arguments, 3, 0), IntArg(arguments, 4, 0));
            return CefV8Value.CreateBool(current.Output.SendAudio(arguments[0].GetUIntValue(), data, length, format));
        }

        /// <summary>
        /// Reports only whether a session object exists, so it is true in dry run as well.
        /// </summary>
        private CefV8Value IsRunning(CefV8Value obj, CefV8Value[] arguments) =>
            CefV8Value.CreateBool(session != null);

        private CefV8Value Stop(CefV8Value obj, CefV8Value[] arguments)
        {
            Detach();
            return null;
        }

        private CefV8Value Rearm(CefV8Value obj, CefV8Value[] arguments)
        {
            // Run off the JS thread; the call returns undefined without waiting for the re-arm.
            _ = Task.Run(NdiCrashGuard.Shared.Rearm);
            return null;
        }

        /// <summary>Detaches and disposes the session — called on JS stop and on teardown.</summary>
        private void Detach()
        {
            // The generation is bumped even with no session present, so a start still in flight
            // sees the change and aborts.
            Interlocked.Increment(ref generation);
            var current = Interlocked.Exchange(ref session, null);
            if (current != null)
            {
                // Disposal runs in the background so stop() returns at once.
                disposing = Task.Run(current.Dispose);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Detach();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Everything started is released together: the crash-guard mark clears only
        /// once every transport has stopped, and the dry-run tally stops with it.
        /// </summary>
        private sealed class Session
        {
            private string? mark;
            private Timer? counts;

            public readonly NdiOutput Output;
            public readonly bool DryRun;

            public Session(NdiOutput output, bool dryRun, string? mark, Timer? counts)
            {
                this.mark = mark;
                this.counts = counts;
                Output = output;
                DryRun = dryRun;
            }

            /// <summary>
            /// The timer goes first so no tally is written against an output being disposed.
            /// </summary>
            public void Dispose()
            {
                counts?.Dispose();
                Output.Dispose();
                // Once every transport has stopped, the next start must not see
                // this session's mark.
                if (Output.FullyStopped)
                {
                    NdiCrashGuard.MarkInactive(mark);
                }
            }
        }
    }
}
