/*
 * Exposes microphone controls to JavaScript under a "mic" object: AGC on/off and gain for two mic
 * types, firmware version reporting, and flashing of a bundled firmware image with progress that
 * can be polled. Gain changes are chained onto one background task queue, so they run one after
 * another off the calling thread. The braroNo paths try an in-process WinUSB handle first and fall
 * back to the vfctrl_usb.exe or dfu_usb.exe tools. Gain work, version reads and flashing share
 * micDeviceLock so only one of them uses the device at a time, and lastKnownVersion stands in when
 * a read is skipped. All state is static, so every MicBridge instance shares the same queue, cache
 * and flash progress.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Xilium.CefGlue;

namespace Xilium.CefGlue.BrowserProcess.Bridges
{
    /// <summary>
    /// JavaScript-facing bridge whose public methods take a CefV8Value receiver and argument array
    /// and return a CefV8Value result.
    /// </summary>
    public class MicBridge : BaseBridge
    {
        /// <summary>
        /// Handler that owns the "mic" object created under the parent bridge; the public methods
        /// are registered on it in the constructor.
        /// </summary>
        private readonly V8Handler handler;

        private readonly CefV8Value bridge;


        /// <summary>
        /// Tool and firmware directory, resolved against the application base directory rather than
        /// the current working directory.
        /// </summary>
        static readonly string micDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "brarono-mic"));
        static readonly string micSetupExe = Path.Combine(micDir, "vfctrl_usb.exe");
        static readonly string dfuExe = Path.Combine(micDir, "dfu_usb.exe");
        static readonly string acusisSetupExe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "acusis/aconfig.exe"));

        /// <summary>
        /// Captures a dotted version with at least one dot from tool output, e.g. "Version: 1.2.3"
        /// gives "1.2.3"; a bare "Version: 3" does not match.
        /// </summary>
        static readonly Regex versionRegex = new Regex(@"Version:\s*(\d+(?:\.\d+)+)", RegexOptions.Compiled);
        /// <summary>
        /// Matches the whole file name case-insensitively, e.g. "brarono_v2.1.bin" captures "2.1";
        /// a name without a dot in the version, such as "brarono_v3.bin", is not matched.
        /// </summary>
        static readonly Regex bundledBinRegex = new Regex(@"^brarono_v(\d+(?:\.\d+)+)\.bin$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Both progress patterns capture hex digits only, without the 0x prefix, and are converted
        /// with base 16.
        /// </summary>
        static readonly Regex fileSizeRegex = new Regex(@"Sending file size:\s*0x([0-9a-fA-F]+)", RegexOptions.Compiled);
        static readonly Regex writtenBytesRegex = new Regex(@"Written bytes:\s*0x([0-9a-fA-F]+)", RegexOptions.Compiled);

        // last firmware version read from (or flashed to) the mic, used when the device can't be read right now
        private static volatile string? lastKnownVersion;

        // whether a firmware version read has been attempted yet
        private static volatile bool firmwareReadAttempted;

        /// <summary>
        /// Interlocked flag: 1 while a background refresh task is pending or running, 0 otherwise.
        /// </summary>
        private static int firmwareReadInFlight;

        /// <summary>
        /// Held by queued braroNo gain work, by version reads and by the whole flash, so none of
        /// them use the mic at the same time.
        /// </summary>
        private static readonly object micDeviceLock = new object();

        // serialize gain commands so rapid calls don't overlap each other's reconfig
        private static readonly object gainQueueLock = new object();
        /// <summary>
        /// Tail of the gain chain; each queued change is appended after it and becomes the new
        /// tail.
        /// </summary>
        private static System.Threading.Tasks.Task gainQueue = System.Threading.Tasks.Task.CompletedTask;

        /// <summary>
        /// Appends work to the chain, so changes run in call order, one at a time, on the thread
        /// pool.
        /// </summary>
        private static void QueueGainChange(Func<string> work)
        {
            // The lock makes reading and replacing the tail one step, so two concurrent callers
            // cannot both continue from the same tail and run in parallel.
            lock (gainQueueLock)
            {
                // With TaskContinuationOptions.None the continuation runs whatever state the
                // previous task ended in, and TaskScheduler.Default keeps it off the caller's
                // scheduler.
                gainQueue = gainQueue.ContinueWith(_ =>
                {
                    try
                    {
                        // The string returned by work is dropped; exceptions are caught here, so
                        // each link in the chain completes normally.
                        work();
                    }
                    catch (Exception)
                    {
                    }
                }, System.Threading.CancellationToken.None,
                   System.Threading.Tasks.TaskContinuationOptions.None,
                   System.Threading.Tasks.TaskScheduler.Default);
            }
        }


        // progress while flashing brarono mic firmware
        private static readonly object flashLock = new object();
        /// <summary>
        /// Volatile because the gain and info paths read it without taking flashLock.
        /// </summary>
        private static volatile bool flashRunning;
        /// <summary>
        /// These four fields are read and written only under flashLock, so BuildFlashProgress sees
        /// a consistent set.
        /// </summary>
        private static int flashPercent;
        private static bool flashDone;
        private static bool flashOk;
        private static string flashLog = "";

        /// <summary>
        /// Registers the five JavaScript functions on the handler's "mic" object.
        /// </summary>
        public MicBridge(CefFrame frame, CefV8Value parentBridge) : base(frame)
        {
            handler = new V8Handler(parentBridge, "mic");
            bridge = handler.Bridge;
            handler.RegisterJsFunction(SetAcusisGain, "SetAcusisGain");
            handler.RegisterJsFunction(SetBraroNoGain, "SetBraroNoGain");
            handler.RegisterJsFunction(GetBraroNoMicFirmwareInfo, "GetBraroNoMicFirmwareInfo");
            handler.RegisterJsFunction(UpdateBraroNoMicFirmware, "UpdateBraroNoMicFirmware");
            handler.RegisterJsFunction(GetMicFlashProgress, "GetMicFlashProgress");
        }



        /// <summary>
        /// Runs a tool to completion and returns its stdout followed by its stderr. A missing
        /// executable gives a message string instead of an exception, so callers treat it like tool
        /// output; e.g. versionRegex finds no version in it.
        /// </summary>
        private static string Run(string exe, string args)
        {
            if (!File.Exists(exe))
            {
                return $"Executable not found: {exe}";
            }

            using var p = new Process();
            p.StartInfo.FileName = exe;
            p.StartInfo.Arguments = args;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;

            // drain stderr asynchronously while stdout is read below,
            // so neither pipe fills up and blocks the tool
            var errSb = new StringBuilder();
            p.ErrorDataReceived += (_, e) => { if (e.Data != null) errSb.AppendLine(e.Data); };

            p.Start();
            p.BeginErrorReadLine();

            // ReadToEnd blocks until the tool closes stdout. The parameterless WaitForExit then
            // also waits for the asynchronous stderr handler to finish, so errSb is complete
            // before it is read.
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();

            return output + errSb.ToString();
        }

        /// <summary>
        /// Returns an opened handle that the caller owns and must dispose, or null if it could not
        /// be opened; the failure reason is discarded.
        /// </summary>
        private static MicWinUsbControl? OpenWinUsb()
        {
            var u = new MicWinUsbControl();
            if (u.TryOpen(out _))
                return u;
            u.Dispose();
            return null;
        }


        /// <summary>
        /// Expects an object such as {agc: true, agcValue: 4}; agcValue defaults to 6. Returns null
        /// when there are no arguments or agc is missing. The returned text reports what was
        /// queued, not what the tool printed, e.g. {agc: true} queues "AGCONOFF 1" then "AGCGAIN
        /// 6".
        /// </summary>
        public CefV8Value SetAcusisGain(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length != 0)
            {
                var value = arguments[0];
                var agc = value.GetBoolProperty("agc");
                var agcValue = value.GetIntProperty("agcValue") ?? 6;

                if (agc != null)
                {
                    var agcOn = agc.Value;
                    // agcOn and agcValue are captured as values, so the queued commands use the
                    // settings from this call even if they run later.
                    QueueGainChange(() =>
                    {
                        var o1 = Run(acusisSetupExe, "AGCONOFF " + (agcOn ? "1" : "0"));
                        var o2 = Run(acusisSetupExe, "AGCGAIN " + agcValue.ToString());
                        return o1 + Environment.NewLine + o2;
                    });
                    return CefV8Value.CreateString("Queued: Acusis AGC " + (agcOn ? "on" : "off") + ", gain " + agcValue.ToString());
                }
            }

            return null;
        }

        /// <summary>
        /// Same argument shape and null result as SetAcusisGain, but this path is refused while a
        /// flash is running and talks to the device under micDeviceLock.
        /// </summary>
        public CefV8Value SetBraroNoGain(CefV8Value obj, CefV8Value[] arguments)
        {
            if (arguments.Length != 0)
            {
                var value = arguments[0];
                var agc = value.GetBoolProperty("agc");
                var agcValue = value.GetIntProperty("agcValue") ?? 6;

                if (agc != null)
                {
                    // Rejects at once when a flash is already running, without queuing anything.
                    if (flashRunning)
                    {
                        return CefV8Value.CreateString("Skipped: mic firmware update in progress");
                    }

                    var agcOn = agc.Value;
                    QueueGainChange(() =>
                    {
                        // Checked again when the work actually runs, since a flash may have
                        // started while this item waited behind earlier ones.
                        if (flashRunning)
                        {
                            return "Skipped: mic firmware update in progress";
                        }

                        // If a flash already holds the lock, this waits until the flash ends
                        // instead of interleaving with it.
                        lock (micDeviceLock)
                        {
                            // A using declaration accepts null, so the failed-open case needs no
                            // extra disposal.
                            using var u = OpenWinUsb();
                            if (u != null)
                            {
                                if (!u.SetAgc(agcOn, agcValue, out var reason))
                                    return "WinUSB AGC failed: " + reason;
                                return $"WinUSB: AGC {(agcOn ? "on" : "off")}, gain {agcValue}";
                            }

                            // Tool fallback when WinUSB cannot be opened: the two commands run in
                            // order and their outputs are joined line by line.
                            var sb = new StringBuilder();
                                sb.AppendLine(Run(micSetupExe, "AGCONOFF " + (agcOn ? "1" : "0")));
                                sb.AppendLine(Run(micSetupExe, "AGCGAIN " + agcValue.ToString()));
                                return sb.ToString();
                            }
                        });
                        return CefV8Value.CreateString("Queued: braroNo mic AGC " + (agcOn ? "on" : "off") + ", gain " + agcValue.ToString());
                }
            }

            return null;
        }




        // newest bundled firmware image (brarono-mic/brarono_v*.bin)
        private static string? FindBundledFirmware(out string? version)
        {
            // version is null on every path that returns null.
            version = null;
            if (!Directory.Exists(micDir))
            {
                return null;
            }

            // Keeps names the regex accepts and whose version parses, then sorts by Version, not
            // by string. E.g. with brarono_v1.9.bin and brarono_v1.10.bin, 1.10 is greater than
            // 1.9 numerically, so the 1.10 file wins.
            var best = Directory.EnumerateFiles(micDir, "brarono_v*.bin")
                .Select(p => new { Path = p, Match = bundledBinRegex.Match(Path.GetFileName(p)) })
                .Where(x => x.Match.Success)
                .Select(x => new { x.Path, Version = ParseVersion(x.Match.Groups[1].Value) })
                .Where(x => x.Version != null)
                .OrderByDescending(x => x.Version)
                .FirstOrDefault();

            if (best == null)
            {
                return null;
            }

            // The version is rebuilt from the parsed Version, so a name like brarono_v1.02.bin
            // reports "1.2".
            version = VersionToString(best.Version!);
            return best.Path;
        }

        // normalize a few firmware version styles
        // a bare major number gets ".0" appended so it parses as a Version
        private static Version? ParseVersion(string s)
        {
            // Returns null for text Version.TryParse rejects, such as non-numeric parts, so
            // callers can filter or compare on it.
            return Version.TryParse(NormalizeVersion(s), out var v) ? v : null;
        }

        private static string NormalizeVersion(string s)
        {
            return s.Contains('.') ? s : s + ".0";
        }

        private static string VersionToString(Version v)
        {
            if (v.Build >= 0)
                return v.Revision >= 0
                    ? $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}"
                    : $"{v.Major}.{v.Minor}.{v.Build}";
            return $"{v.Major}.{v.Minor}";
        }

        // reads the mic's firmware version, WinUSB first, then dfu_usb.exe
        private static string? ReadCurrentVersion(out string rawOutput)
        {
            // The WinUSB handle is disposed before the tool runs, so dfu_usb.exe does not find the
            // device still held by this process.
            using (var u = OpenWinUsb())
            {
                if (u != null)
                {
                    var ver = u.ReadVersion(out var why);
                    // When WinUSB opens but the read fails, this message is replaced by the tool
                    // output below; rawOutput keeps the WinUSB text only on success.
                    rawOutput = ver != null ? "WinUSB Version: " + ver : "WinUSB read_version failed: " + why;
                    if (ver != null) return ver;
                }
            }
            // Reached when WinUSB cannot be opened or its read fails. Both callers hold
            // micDeviceLock around this method.
            rawOutput = Run(dfuExe, "read_version");
            var m = versionRegex.Match(rawOutput);
            return m.Success ? m.Groups[1].Value : null;
        }

        // Re-read firmware version in the background when the mic device is free.
        private static void TriggerFirmwareRefresh()
        {
            // Runs at most one refresh at a time and never waits for the device; a skipped refresh
            // leaves the cached value as it is.
            if (flashRunning)
            {
                return; // skip refresh if update in progress (otherwise varied readings would mess this up)
            }
            // Sets the flag from 0 to 1 only if it was 0, so at most one refresh task is pending
            // at a time.
            if (Interlocked.CompareExchange(ref firmwareReadInFlight, 1, 0) != 0)
            {
                return; // abort, don't stack new command if in the middle of one
            }
            Task.Run(() =>
            {
                try
                {
                    // Zero-timeout TryEnter: if gain work or a flash holds the device, the refresh
                    // is dropped instead of queuing behind it.
                    if (flashRunning || !Monitor.TryEnter(micDeviceLock, 0))
                        return;
                    try
                    {
                        var cur = ReadCurrentVersion(out _);
                        // Marked as attempted even when the read returns null, so later info calls
                        // use the cached path instead of reading synchronously again.
                        firmwareReadAttempted = true;
                        if (cur != null)
                            lastKnownVersion = cur;
                    }
                    finally
                    {
                        Monitor.Exit(micDeviceLock);
                    }
                }
                finally
                {
                    // Cleared in the outer finally, so the early return above also frees the flag
                    // for the next refresh.
                    Interlocked.Exchange(ref firmwareReadInFlight, 0);
                }
            });
        }

        /// <summary>
        /// Returns the captured text unnormalized, e.g. "brarono_v2.01.bin" gives "2.01".
        /// </summary>
        private static string? VersionFromBinPath(string binPath)
        {
            var m = bundledBinRegex.Match(Path.GetFileName(binPath));
            return m.Success ? m.Groups[1].Value : null;
        }


        /// <summary>
        /// Returns {currentVersion, bundledVersion, canUpdate, rawOutput}. Only the first call, if
        /// the device is free and no flash is running, reads the mic synchronously; later calls
        /// return the cache at once and start a background refresh, so a change appears on a
        /// following call.
        /// </summary>
        public CefV8Value GetBraroNoMicFirmwareInfo(CefV8Value obj, CefV8Value[] arguments)
        {
            var info = CefV8Value.CreateObject(null, null);
            FindBundledFirmware(out var bundled);

            // during flash: don't need to know current version to update
            // also, don't read during flash so as not to fight it over the device
            string? current;
            // rawOutput stays empty except on the first synchronous read.
            string raw = "";
            if (flashRunning)
            {
                // during flash, cached version only
                current = lastKnownVersion;
            }
            else if (firmwareReadAttempted)
            {
                // next time, always prefer the cached version but update in background to stay correct
                current = lastKnownVersion;
                TriggerFirmwareRefresh();
            }
            else if (Monitor.TryEnter(micDeviceLock, 0))
            {
                try
                {
                    // first try, read the version and cache
                    current = ReadCurrentVersion(out raw);
                    firmwareReadAttempted = true;
                    if (current != null)
                        lastKnownVersion = current;
                }
                finally
                {
                    Monitor.Exit(micDeviceLock);
                }
            }
            else
            {
                // Mic busy: show last cache instead of flicker (to Unknown version)
                current = lastKnownVersion;
            }

            info.SetValue("currentVersion", current == null ? CefV8Value.CreateNull() : CefV8Value.CreateString(current), CefV8PropertyAttribute.None);
            info.SetValue("bundledVersion", bundled == null ? CefV8Value.CreateNull() : CefV8Value.CreateString(bundled), CefV8PropertyAttribute.None);
            // True only when both versions are known and the mic's is strictly older, e.g. current
            // "1.2" and bundled "1.10" gives true; equal versions give false.
            var canUpdate = current != null && bundled != null
                && ParseVersion(current)! < ParseVersion(bundled)!;
            info.SetValue("canUpdate", CefV8Value.CreateBool(canUpdate), CefV8PropertyAttribute.None);
            info.SetValue("rawOutput", CefV8Value.CreateString(raw), CefV8PropertyAttribute.None);
            return info;
        }

        /// <summary>
        /// Copies the flash fields under flashLock into a new object, so a poll never mixes values
        /// from before and after an update.
        /// </summary>
        private static CefV8Value BuildFlashProgress()
        {
            var data = CefV8Value.CreateObject(null, null);
            lock (flashLock)
            {
                data.SetValue("inProgress", CefV8Value.CreateBool(flashRunning), CefV8PropertyAttribute.None);
                data.SetValue("percent", CefV8Value.CreateInt(flashPercent), CefV8PropertyAttribute.None);
                data.SetValue("done", CefV8Value.CreateBool(flashDone), CefV8PropertyAttribute.None);
                data.SetValue("ok", CefV8Value.CreateBool(flashOk), CefV8PropertyAttribute.None);
                data.SetValue("log", CefV8Value.CreateString(flashLog), CefV8PropertyAttribute.None);
            }
            return data;
        }

        /// <summary>
        /// Starts a flash and returns the progress object at once. The check-and-set under
        /// flashLock allows one flash at a time; a second call while one runs just returns current
        /// progress.
        /// </summary>
        public CefV8Value UpdateBraroNoMicFirmware(CefV8Value obj, CefV8Value[] arguments)
        {
            lock (flashLock)
            {
                if (flashRunning)
                {
                    return BuildFlashProgress();
                }
                flashRunning = true;
                flashPercent = 0;
                flashDone = false;
                flashOk = false;
                flashLog = "";
            }

            // Runs after flashRunning is set, so a missing image is reported through the same
            // done/ok/log fields a poller reads.
            var bundledPath = FindBundledFirmware(out var _);
            if (bundledPath == null)
            {
                lock (flashLock)
                {
                    flashRunning = false;
                    flashDone = true;
                    flashOk = false;
                    flashLog = $"No bundled firmware found in {micDir}";
                }
                return BuildFlashProgress();
            }

            // Returns right away with inProgress true and percent 0; callers poll
            // GetMicFlashProgress until done is true.
            Task.Run(() => RunFlash(bundledPath));
            return BuildFlashProgress();
        }

        public CefV8Value GetMicFlashProgress(CefV8Value obj, CefV8Value[] arguments)
        {
            return BuildFlashProgress();
        }

        /// <summary>
        /// Runs the flash on a background task and always finishes in the finally block, which sets
        /// done, clears flashRunning and publishes the log.
        /// </summary>
        private static void RunFlash(string binPath)
        {
            var log = new StringBuilder();
            bool ok = false;
            try
            {
                // hold this so the AGC queue and refresh don't fight the flash over
                // the mic device; waits for any AGC-in-flight instead of racing it
                lock (micDeviceLock)
                {
                    log.AppendLine($"Flashing {Path.GetFileName(binPath)}");

                    // Uses the in-process WinUSB path when the device opens, otherwise streams the
                    // image through dfu_usb.exe.
                    using (var u = OpenWinUsb())
                    {
                        if (u != null)
                        {
                            log.AppendLine("Using in-process WinUSB path");
                            var data = File.ReadAllBytes(binPath);
                            ok = u.WriteUpgrade(data, pct =>
                            {
                                // Progress is capped at 99, so 100 is only shown after a
                                // successful flash in the finally block.
                                lock (flashLock) flashPercent = Math.Max(0, Math.Min(99, pct));
                            }, out var reason);

                            if (ok)
                            {
                                log.AppendLine("Rebooting mic (WinUSB)");
                                if (!u.Reboot(out var rebootErr))
                                    log.AppendLine($"Warning: reboot after flash failed: {rebootErr} (mic may be left in DFU state)");
                                // The cached version comes from the file name, e.g.
                                // brarono_v2.1.bin gives "2.1", so the info call reports it at
                                // once without reading the device.
                                lastKnownVersion = VersionFromBinPath(binPath);   // no read-back after reboot
                            }
                            else
                            {
                                log.AppendLine($"WinUSB flash failed: {reason}");
                            }
                        }
                        else if (StreamWriteUpgrade(binPath, log))
                        {
                            log.AppendLine("Rebooting mic");
                            // The reboot tool's output goes to the log; its result does not change
                            // ok.
                            log.AppendLine(Run(dfuExe, "reboot"));
                            ok = true;
                            lastKnownVersion = VersionFromBinPath(binPath);   // no read-back after reboot
                        }
                        else
                        {
                            log.AppendLine("Flash did not complete (no 'done' marker), skipping reboot");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.AppendLine("Exception during flash: " + ex);
            }
            finally
            {
                lock (flashLock)
                {
                    // On failure the last reported percent is kept, so the poller sees how far the
                    // write got.
                    flashPercent = ok ? 100 : flashPercent;
                    flashOk = ok;
                    flashDone = true;
                    // flashRunning is cleared in the same lock as done and ok, so no poll sees the
                    // flash stopped before its result is set.
                    flashRunning = false;
                    flashLog = log.ToString();
                }
            }
        }

        // check for "Sending file size: 0x1240\nWritten bytes: 0x1240\ndone"
        // progress is parsed with regex, the transcript goes to the log, and the flash only counts if "done" is read at the end
        private static bool StreamWriteUpgrade(string binPath, StringBuilder log)
        {
            // Returns true only when the tool's output ends with "done", ignoring trailing
            // whitespace; the exit code is not consulted.
            if (!File.Exists(dfuExe))
            {
                log.AppendLine($"Executable not found: {dfuExe}");
                return false;
            }

            using var p = new Process();
            p.StartInfo.FileName = dfuExe;
            // ArgumentList passes the image path as a single argument, so spaces in the path need
            // no quoting.
            p.StartInfo.ArgumentList.Add("write_upgrade");
            p.StartInfo.ArgumentList.Add(binPath);
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            p.StartInfo.CreateNoWindow = true;
            p.Start();

            // Stderr is read concurrently so a full stderr pipe cannot stall the tool while stdout
            // is read below.
            var stderrTask = p.StandardError.ReadToEndAsync();

            long fileSize = 0;
            var transcript = new StringBuilder();

            // tool writes progress separated by carriage returns (\r),
            // so read raw chunks and only parse up to the last line separator
            var buf = new char[512];
            var pending = "";
            int n;
            while ((n = p.StandardOutput.Read(buf, 0, buf.Length)) > 0)
            {
                var s = new string(buf, 0, n);
                transcript.Append(s);

                var combined = pending + s;
                // Only complete lines are parsed; the partial tail is kept for the next chunk.
                // E.g. pending "Writ" plus chunk "ten bytes: 0x100\rWri" parses "Written bytes:
                // 0x100\r" and keeps "Wri".
                var lastSep = combined.LastIndexOfAny(new[] { '\r', '\n' });
                string text;
                if (lastSep >= 0)
                {
                    text = combined.Substring(0, lastSep + 1);
                    pending = combined.Substring(lastSep + 1);
                }
                else
                {
                    text = "";
                    pending = combined;
                }

                // The file size is taken from the first match only and fixes the denominator for
                // every later progress value.
                if (fileSize == 0)
                {
                    var m = fileSizeRegex.Match(text);
                    if (m.Success)
                    {
                        fileSize = Convert.ToInt64(m.Groups[1].Value, 16);
                    }
                }

                if (fileSize > 0)
                {
                    var writtenBytes = writtenBytesRegex.Matches(text);
                    if (writtenBytes.Count > 0)
                    {
                        // Uses the last count in this chunk. E.g. 0x400 written of 0x1000 gives
                        // 1024 * 100 / 4096 = 25 percent.
                        var progress = (int)(Convert.ToInt64(writtenBytes[^1].Groups[1].Value, 16) * 100 / fileSize);
                        lock (flashLock) flashPercent = Math.Max(0, Math.Min(99, progress));
                    }
                }
            }

            // Stdout has reached end of stream here; the stderr task is awaited before WaitForExit
            // so all of stderr is captured.
            var stderr = stderrTask.GetAwaiter().GetResult();
            p.WaitForExit();

            var o = transcript.ToString();
            log.Append(o);
            if (!string.IsNullOrEmpty(stderr))
            {
                log.Append(stderr);
            }
            return o.TrimEnd().EndsWith("done", StringComparison.OrdinalIgnoreCase);
        }

    }
}
