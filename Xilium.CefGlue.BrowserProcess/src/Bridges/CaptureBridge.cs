/*
 * Gives a frame's JavaScript window screen capture: StartCapture, GetWindowSize and
 * StopCurrentCapture are registered through a V8Handler built on the parent bridge, alongside an
 * isCapturing flag. StartCapture parses an options object and cancels any running capture. It then
 * encodes the main window on the thread pool and returns a promise that settles when encoding
 * ends. A delete-on-close marker file exists while a capture runs, and finding it at construction
 * starts isCapturing as true. Each capture keeps its own cancellation token and the promise list
 * it started with. Settling those promises and clearing isCapturing are posted to the renderer
 * thread. ActionTask wraps a delegate as a CEF task.
 */
using Xilium.CefGlue.BrowserProcess.MediaEncoder;
using Xilium.CefGlue.BrowserProcess.MediaEncoder.AudioFilters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Enumeration;
using Windows.Media.Devices;

namespace Xilium.CefGlue.BrowserProcess.Bridges
{
    public class CaptureBridge : BaseBridge
    {
        readonly V8Handler handler;
        readonly IntPtr mainWindowHandle;
        readonly IPathFormatter pathFormatter;
        /// <summary>
        /// Replaced on each start. A running capture reads its token once, so a later replacement
        /// does not affect it.
        /// </summary>
        CancellationTokenSource captureCancelTokenSource;
        readonly string isCapturingPath;
        readonly object _lock = new();
        volatile bool isCapturing;
        /// <summary>
        /// Guarded by _lock. A fresh list is made on each start, so an older capture settles only
        /// the promises it began with.
        /// </summary>
        System.Collections.Generic.List<CefV8Value> captureEndPromises = [];

        public CaptureBridge(CefFrame frame, IPathFormatter pathFormatter, IntPtr mainWindowHandle, CefV8Value parentBridge) : base(frame)
        {
            this.mainWindowHandle = mainWindowHandle;
            this.pathFormatter = pathFormatter;
            handler = new V8Handler(parentBridge, "capture");
            captureCancelTokenSource = new CancellationTokenSource();

            handler.RegisterJsFunction(StartCapture, nameof(StartCapture));
            handler.RegisterJsFunction(GetWindowSize, nameof(GetWindowSize));
            handler.RegisterJsFunction(StopCurrentCapture, nameof(StopCurrentCapture));

            isCapturingPath = pathFormatter.FormatPath("~/capturing");
            // Creating the directory first keeps the later File.Create of the marker from failing
            // on a missing folder.
            var dir = new FileInfo(isCapturingPath).Directory;
            if (dir is not null && !dir.Exists)
                dir.Create();
            isCapturing = File.Exists(isCapturingPath);
            handler.Bridge.SetValue("isCapturing", CefV8Value.CreateBool(isCapturing), CefV8PropertyAttribute.None);
        }

        /// <summary>
        /// Returns the main window's outer size from GetWindowRect as an object with width and
        /// height.
        /// </summary>
        public CefV8Value GetWindowSize(CefV8Value obj, CefV8Value[] arguments)
        {
            var windowRect = new Interop.RECT();
            Interop.User32.GetWindowRect(mainWindowHandle, ref windowRect);
            var retObject = CefV8Value.CreateObject(null, null);
            retObject.SetValue("width", CefV8Value.CreateInt(windowRect.right - windowRect.left), CefV8PropertyAttribute.None);
            retObject.SetValue("height", CefV8Value.CreateInt(windowRect.bottom - windowRect.top), CefV8PropertyAttribute.None);
            return retObject;
        }

        /// <summary>
        /// outputFile is required and goes through the path formatter. audioInput and audioFilter
        /// fall back to the active AudioBridge values, and frameRate and bitrate default to 25 and
        /// 2000000. time, in seconds, ends the capture. Any error rejects the returned promise
        /// instead of throwing into JavaScript.
        /// </summary>
        public CefV8Value StartCapture(CefV8Value obj, CefV8Value[] arguments)
        {
            var promise = CreatePromiseInContext();
            try
            {
                if (arguments.Length > 0 && arguments[0].IsObject)
                {
                    var optionsObject = arguments[0];
                    var width = optionsObject.GetUIntProperty("width");
                    var height = optionsObject.GetUIntProperty("height");
                    string outputFile = optionsObject.GetStringProperty("outputFile") ?? throw new ArgumentException("outputFile property is required");
                    string? audioInput = optionsObject.GetStringProperty("audioInput") ?? AudioBridge.ActiveCaptureMicLabel;
                    var frameRate = optionsObject.GetUIntProperty("frameRate") ?? 25u;
                    var bitrateInBps = optionsObject.GetUIntProperty("bitrate") ?? 2000000u;
                    var time = optionsObject.GetDoubleProperty("time");
                    var audioFilter = optionsObject.GetStringProperty("audioFilter") ?? AudioBridge.ActiveAudioFilter;
                    var enableAec = optionsObject.GetBoolProperty("enableAec") ?? false;
                    var onProgressJs = optionsObject.GetFunctionProperty("onProgress");
                    outputFile = pathFormatter.FormatPath(outputFile);
                    // Keeps the window's aspect ratio and sets its shorter side to 720. A 1920 by
                    // 1080 window gives ratio 1.777…, height 720 and width (uint)(720 × 1.777…) =
                    // 1280. A 1080 by 1920 window gives 720 by 1280, and a square window gives 720
                    // by 720.
                    if (width is null || height is null)
                    {
                        var windowRect = new Interop.RECT();
                        Interop.User32.GetWindowRect(mainWindowHandle, ref windowRect);
                        width = (uint)(windowRect.right - windowRect.left);
                        height = (uint)(windowRect.bottom - windowRect.top);
                        var ratio = (float)width.Value / height.Value;
                        if (width > height)
                        {
                            height = 720;
                            width = (uint)(height * ratio);
                        }
                        else
                        {
                            width = 720;
                            height = (uint)(width / ratio);
                        }
                    }
                    // Removes a whitespace-led parenthesised pair of four-word-character groups
                    // joined by a colon, so "Mic (12ab:34cd)" becomes "Mic" for name matching.
                    if (audioInput is not null)
                        audioInput = System.Text.RegularExpressions.Regex.Replace(audioInput, "\\s\\(\\w{4}:\\w{4}\\)", "");
                    // The previous capture keeps its own list, because the list is swapped before
                    // the new promise is added.
                    captureCancelTokenSource?.Cancel();
                    lock (_lock)
                    {
                        captureEndPromises = [];
                    }
                    // A time limit makes the source cancel itself; time 30 ends the capture after
                    // 30 seconds.
                    if (time is not null)
                        captureCancelTokenSource = new CancellationTokenSource(TimeSpan.FromSeconds(time.Value));
                    else
                        captureCancelTokenSource = new CancellationTokenSource();
                    lock (_lock)
                    {
                        captureEndPromises.Add(promise);
                    }
                    // The promise is already in the list before the capture starts, so a
                    // cancellation snapshot always includes it.
                    StartCapture(audioInput, outputFile, bitrateInBps, frameRate, width.Value, height.Value, audioFilter, enableAec, onProgressJs);
                }
                else
                    throw new ArgumentException("options object is required");
            }
            catch (Exception e)
            {
                promise.RejectPromise(e.ToString());
            }
            return promise;
        }

        /// <summary>
        /// Cancelling ends encoding, which lets that capture settle its promises; the method
        /// returns null.
        /// </summary>
        public CefV8Value StopCurrentCapture(CefV8Value obj, CefV8Value[] arguments)
        {
            captureCancelTokenSource.Cancel();
            return null;
        }

        /// <summary>
        /// Creates the marker and publishes isCapturing as true. Device lookup and encoding then
        /// run on the thread pool without being awaited.
        /// </summary>
        void StartCapture(string? audioInputDeviceName, string outputFile, uint bitrateInBps, uint frameRate, uint width, uint height, string? audioFilter, bool enableAec, CefV8Value onProgress)
        {
            var stream = File.Create(isCapturingPath, 0, FileOptions.DeleteOnClose | FileOptions.SequentialScan);
            isCapturing = true;
            handler.Bridge.SetValue("isCapturing", CefV8Value.CreateBool(isCapturing), CefV8PropertyAttribute.None);

            // This capture keeps its own token, and its marker goes as soon as it is cancelled,
            // even when a quick restart cancels it before its task has run.
            var captureToken = captureCancelTokenSource.Token;
            captureToken.Register(() => { stream?.Dispose(); stream = null; });
            // Its promises are those of the list it started with: a restart replaces the list.
            var endPromises = captureEndPromises;
            _ = Task.Run(async () =>
            {
                List<CefV8Value>? promises = null;
                try
                {
                    // On cancellation, copies this capture's promises under the lock and deletes
                    // the marker by disposing its stream.
                    captureToken.Register(() =>
                    {
                        lock (_lock)
                        {
                            promises = [.. endPromises];
                        }
                        stream?.Dispose();
                        stream = null;
                    });

                    string? fullAudioInputName = null;
                    // The active mic's label maps straight to its stored id. Any other non-blank
                    // name is matched against the system's audio capture devices by trimmed,
                    // case-insensitive name. A name that matches nothing, or a failed lookup,
                    // leaves the id null.
                    if (audioInputDeviceName != null && audioInputDeviceName == AudioBridge.ActiveCaptureMicLabel)
                    {
                        fullAudioInputName = AudioBridge.ActiveCaptureMicId;
                    }
                    else if (!string.IsNullOrWhiteSpace(audioInputDeviceName))
                    {
                        try
                        {
                            var audioDevices = await DeviceInformation.FindAllAsync(MediaDevice.GetAudioCaptureSelector());
                            fullAudioInputName = audioDevices.FirstOrDefault(device => device.Name.Trim().Equals(audioInputDeviceName.Trim(), StringComparison.OrdinalIgnoreCase))?.Id;
                        }
                        catch { fullAudioInputName = null; }
                    }

                    var windowRect = new Interop.RECT();
                    Interop.User32.GetWindowRect(mainWindowHandle, ref windowRect);
                    var item = CaptureHelper.CreateItemForWindow(mainWindowHandle);
                    var device = Direct3D11Helpers.CreateDevice();
                    var filter = MicAudioPostProcessor.ParseFilterKind(audioFilter);
                    Action<string, double>? progressCallback = null;
                    // Each report is posted to the renderer as an object holding phase and
                    // percent. Errors from the page's handler are ignored, and reports after
                    // disposal are dropped.
                    if (onProgress is not null && !IsDisposed)
                    {
                        progressCallback = (phase, value) =>
                         {
                             if (IsDisposed)
                                 return;
                             PostRenderTask(ctx =>
                             {
                                 try
                                 {
                                     var obj = CefV8Value.CreateObject(null, null);
                                     obj.SetValue("phase", CefV8Value.CreateString(phase), CefV8PropertyAttribute.None);
                                     obj.SetValue("percent", CefV8Value.CreateDouble(value), CefV8PropertyAttribute.None);
                                     onProgress.ExecuteFunctionWithContext(ctx, null, [obj]);
                                 }
                                 catch { }
                             });
                         };
                    }
                    // The encoder is disposed before settling, so a promise settles only after the
                    // encoder has been disposed.
                    using (var processor = new Encoder(device, item, outputFile, fullAudioInputName, width, height, bitrateInBps, frameRate, filter, enableAec, progressCallback))
                    {
                        await processor.EncodeAsync(captureToken);
                    }

                    // Uses the snapshot taken at cancellation if there is one. Otherwise it reads
                    // the list this capture started with.
                    lock (_lock) { promises = promises?.ToList() ?? [.. endPromises]; }
                    ResolveCapturePromises(null, promises, endPromises);
                }
                catch (Exception e)
                {
                    // A failure during device lookup, setup or encoding rejects the same promises
                    // with the exception text.
                    lock (_lock) { promises = promises?.ToList() ?? [.. endPromises]; }
                    ResolveCapturePromises(e, promises, endPromises);
                }
                finally
                {
                    // Deletes the marker when encoding ends without cancellation.
                    stream?.Dispose();
                    stream = null;
                }
            });
        }

        /// <summary>
        /// Settles the promises and clears isCapturing on the renderer thread, since V8 values may
        /// only be touched there. Nothing happens after disposal. A capture that a restart
        /// replaced (its list is no longer the current one) leaves isCapturing to the new one.
        /// </summary>
        void ResolveCapturePromises(Exception? ex, List<CefV8Value> promisesToSettle, List<CefV8Value> capturePromises)
        {
            if (IsDisposed)
                return;

            PostRenderTask(context =>
            {
                foreach (var promise in promisesToSettle)
                {
                    // Skips non-promise entries, such as the V8 null returned when the context
                    // could not be entered.
                    if (promise.IsPromise)
                    {
                        if (ex is not null)
                            promise.RejectPromise(ex.ToString());
                        else
                            promise.ResolvePromise(CefV8Value.CreateUndefined());
                    }
                }
                if (capturePromises != captureEndPromises)
                    return;
                isCapturing = false;
                handler.Bridge.SetValue("isCapturing", CefV8Value.CreateBool(isCapturing), CefV8PropertyAttribute.None);
            });
        }

        /// <summary>
        /// The base sets IsDisposed before the token is cancelled, so the ending capture's
        /// ResolveCapturePromises returns at once and its promises stay pending. The cancellation
        /// still deletes the marker.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            captureCancelTokenSource.Cancel();
            captureCancelTokenSource.Dispose();
        }
    }

    /// <summary>
    /// Execute clears the field even when the delegate throws, so a task runs its delegate at most
    /// once and then drops the reference.
    /// </summary>
    public sealed class ActionTask : CefTask
    {
        Action? action;

        /// <summary>
        /// The delay is in milliseconds, and zero posts the task without delay.
        /// </summary>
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
