/*
 * Exposes serial ports to page JavaScript through a V8 object named "serialport": listing ports,
 * opening them, writing to them, receiving their data and watching ports appear and disappear.
 * Opened ports live in a GUID-keyed table of PortState entries, and each entry carries a
 * registration that forwards DataReceived bytes to the page's callback through
 * PostCallbackIfNotNull. A background loop polls port names every five seconds and sends added and
 * removed names to the registered change handlers. One main-frame instance can also hand
 * device-chooser requests from the browser process to a page handler and send the page's choice
 * back. A single lock guards the handler table, the port table and the last seen port names.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xilium.CefGlue;
using Xilium.CefGlue.BrowserProcess;

namespace Xilium.CefGlue.BrowserProcess.Bridges;

public class SerialPortBridge : BaseBridge
{
    /// <summary>
    /// Builds the "serialport" object under the parent bridge; every JS function registered in the
    /// constructor becomes a member of it.
    /// </summary>
    private readonly V8Handler handler;
    private readonly CefV8Value bridge;
    /// <summary>
    /// Port change handlers keyed by the GUID that AddPortChangedHandler returns to the page, which
    /// RemovePortChangedHandler later needs to remove one.
    /// </summary>
    private readonly Dictionary<Guid, CefV8Value> portChangedHandlers = new();
    private readonly CancellationTokenSource disposedCancellationTokenSource;
    /// <summary>
    /// Open ports keyed by the portInstanceId handed to the page; Write and CloseSerialPort find
    /// their port here.
    /// </summary>
    private readonly Dictionary<Guid, PortState> portStates;

    /// <summary>
    /// Port names seen at the last poll, used as the baseline for the next comparison; guarded by
    /// _lock.
    /// </summary>
    private string[] lastSerialPortNames;
    private readonly object _lock = new();

    // Set only when this instance was created with exposeChooserResponder=true
    // (i.e. the main-frame instance that can respond to requestDevice).
    private static SerialPortBridge? _mainFrameInstance;
    /// <summary>
    /// Page function that receives chooser requests; replaced on each SetChooserRequestHandler call
    /// with a function argument.
    /// </summary>
    private CefV8Value? _chooserRequestHandler;

    public SerialPortBridge(
        CefFrame frame,
        CefV8Value parentBridge,
        bool exposeChooserResponder = false,
        bool enumerationOnly = false) : base(frame)
    {
        handler = new V8Handler(parentBridge, "serialport");
        bridge = handler.Bridge;

        lastSerialPortNames = Array.Empty<string>();
        handler.RegisterJsFunction(GetSerialPortsWithDescription, "GetSerialPortsWithDescription");

        // With enumerationOnly the page can only list ports with descriptions; it cannot open,
        // write or watch them.
        if (!enumerationOnly)
        {
            handler.RegisterJsFunction(OpenSerialPort, "OpenSerialPort");
            handler.RegisterJsFunction(CloseSerialPort, "CloseSerialPort");
            handler.RegisterJsFunction(Write, "Write");
            handler.RegisterJsFunction(AddPortChangedHandler, "AddPortChangedHandler");
            handler.RegisterJsFunction(RemovePortChangedHandler, "RemovePortChangedHandler");
            handler.RegisterJsFunction(GetSerialPorts, "GetSerialPorts");

            if (exposeChooserResponder && frame.IsMain)
            {
                handler.RegisterJsFunction(SerialChooserRespond, "SerialChooserRespond");
                handler.RegisterJsFunction(SetChooserRequestHandler, "SetChooserRequestHandler");
                // The latest main-frame responder instance wins, so DispatchChooserRequest always
                // targets the instance constructed last.
                Volatile.Write(ref _mainFrameInstance, this);
            }
        }

        disposedCancellationTokenSource = new CancellationTokenSource();
        portStates = new Dictionary<Guid, PortState>();

        if (enumerationOnly)
        {
            // Enumeration-only instances return here, so they start no polling loop and keep an
            // empty name baseline.
            return;
        }

        // Taking the baseline now means ports already present at construction are not reported as
        // new on the first poll.
        lastSerialPortNames = SerialPort.GetPortNames();

        // Kick off a port change check if needed
        Task.Run(async () =>
        {
            while (!CancellationToken.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(5));

                CefV8Value[] portChangedHandlers;
                string[] prevPortNames;

                lock (_lock)
                {
                    if (this.portChangedHandlers.Count == 0)
                    {
                        // With no handlers the baseline is left as is, so once a handler is added,
                        // the next poll reports changes against the names from the last real
                        // check.
                        continue;
                    }

                    portChangedHandlers = this.portChangedHandlers.Values.ToArray();
                    prevPortNames = lastSerialPortNames;
                }

                string[] currentPortNames = SerialPort.GetPortNames();

                // Worked example: previous [COM1, COM3] and current [COM1, COM4] give newPorts
                // [COM4] and removedPorts [COM3]; an unchanged list gives two empty arrays and no
                // event.
                string[] newPorts = currentPortNames.Except(prevPortNames).ToArray();
                string[] removedPorts = prevPortNames.Except(currentPortNames).ToArray();

                lock (_lock)
                {
                    // The baseline is updated before the event is posted, so each change is
                    // reported only once even if handlers are added or removed meanwhile.
                    lastSerialPortNames = currentPortNames;
                }

                if (newPorts.Length > 0 || removedPorts.Length > 0)
                {
                    if (CancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // The event object is built inside the posted callback, not on this pool
                    // thread; the handler snapshot taken under the lock is what receives it.
                    PostCallbacks(() =>
                    {
                        CefV8Value eventArg = CefV8Value.CreateObject(null, null);

                        CefV8Value newPortsArray = CefV8Value.CreateArray(newPorts.Length);
                        for (int i = 0; i < newPorts.Length; i++)
                            newPortsArray.SetValue(i, CefV8Value.CreateString(newPorts[i]));

                        CefV8Value removePortsArray = CefV8Value.CreateArray(removedPorts.Length);
                        for (int i = 0; i < removedPorts.Length; i++)
                            removePortsArray.SetValue(i, CefV8Value.CreateString(removedPorts[i]));

                        eventArg.SetValue("newPorts", newPortsArray, CefV8PropertyAttribute.None);
                        // The page sees the removed names under the key "removePorts", not
                        // "removedPorts".
                        eventArg.SetValue("removePorts", removePortsArray, CefV8PropertyAttribute.None);

                        return eventArg;
                    }, portChangedHandlers);
                }
            }
        });
    }

    /// <summary>
    /// Expects an object with portInstanceId, bufferLength and bufferCallback; a zero-filled
    /// ArrayBuffer of bufferLength bytes is handed to bufferCallback to fill, then its contents are
    /// sent to the port. With no arguments it does nothing.
    /// </summary>
    public CefV8Value Write(CefV8Value obj, CefV8Value[] arguments)
    {
        if (arguments.Length >= 1)
        {
            CefV8Value messageObject = arguments[0];
            if (!Guid.TryParse(NullableExtensions.GetValueOrFail<string>(messageObject.GetStringProperty("portInstanceId"),
                "portInstanceId is missing"), out Guid requestId))
            {
                throw new Exception("portInstanceId must be an UUID");
            }
            const int MAX_WRITE_SIZE = 1024 * 1024; // 1 MB maximum
            int bufferLength = NullableExtensions.GetValueOrFail<int>(messageObject.GetIntProperty("bufferLength"), "bufferLength is missing");
            CefV8Value callback = NullableExtensions.GetValueOrFail<CefV8Value>(messageObject.GetFunctionProperty("bufferCallback"), "bufferCallback is missing");

            // Lengths outside 0 to 1048576 are rejected before any memory is allocated, so 1048577
            // throws while 0 gives an empty write.
            if (bufferLength < 0 || bufferLength > MAX_WRITE_SIZE)
            {
                throw new Exception($"bufferLength out of range (0..{MAX_WRITE_SIZE}): {bufferLength}");
            }

            // Call the callback to get data using our pinned helper method
            var pinnedHandle = GCHandle.Alloc(new byte[bufferLength], GCHandleType.Pinned);
            CefV8Value resultBuffer = CefV8Value.CreateArrayBufferWithCopy(
                pinnedHandle.AddrOfPinnedObject(),
                (ulong)bufferLength
            );
            pinnedHandle.Free(); // We're done with the handle

            // The callback runs synchronously, so when it returns the buffer holds whatever the
            // page wrote; all bufferLength bytes are sent, including any it left at zero.
            callback.ExecuteFunction(null, [resultBuffer]);

            // Happens synchronously
            int length = (int)resultBuffer.GetArrayBufferByteLength();
            byte[] data = new byte[length];
            Marshal.Copy(resultBuffer.GetArrayBufferData(), data, 0, length);
            // Neutering detaches the buffer from JavaScript, so the page cannot keep using it
            // after the data has been taken.
            resultBuffer.NeuterArrayBuffer();

            PortState? state;
            lock (_lock)
            {
                // The port is looked up only after the callback has run, so an unknown or closed
                // portInstanceId throws after the page has already filled the buffer.
                if (!portStates.TryGetValue(requestId, out state))
                {
                    throw new Exception("No opened port with this portInstanceId");
                }
            }

            state.Port.Write(data, 0, length);
        }

        return null;
    }

    /// <summary>
    /// Registers a function to receive port change events and returns its GUID as a string; a
    /// non-function or missing argument gives null and nothing is registered.
    /// </summary>
    public CefV8Value AddPortChangedHandler(CefV8Value obj, CefV8Value[] arguments)
    {
        if (arguments.Length >= 1 && arguments[0] is { } handler)
        {
            Guid handlerId = Guid.NewGuid();

            if (handler.IsFunction)
            {
                lock (_lock)
                {
                    portChangedHandlers.Add(handlerId, handler);
                }

                return CefV8Value.CreateString(handlerId.ToString());
            }
        }

        return null;
    }

    /// <summary>
    /// Unknown, malformed or non-string ids are ignored silently.
    /// </summary>
    public CefV8Value RemovePortChangedHandler(CefV8Value obj, CefV8Value[] arguments)
    {
        if (arguments.Length >= 1 && arguments[0] is { } idArg)
        {
            if (idArg.IsString)
            {
                if (Guid.TryParse(idArg.GetStringValue(), out var id))
                {
                    lock (_lock)
                    {
                        this.portChangedHandlers.Remove(id);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Needs dataCallback and portName; baudRate, parity, dataBits and stopBits default to 9600,
    /// Parity.None, 8 and StopBits.One. The parity and stop-bit numbers are cast straight to the
    /// enum values.
    /// </summary>
    public CefV8Value OpenSerialPort(CefV8Value obj, CefV8Value[] arguments)
    {
        if (arguments.Length >= 1)
        {
            var messageObject = arguments[0];
            CefV8Value callback = NullableExtensions.GetValueOrFail<CefV8Value>(messageObject.GetFunctionProperty("dataCallback"), "dataCallback is missing");
            string portName = NullableExtensions.GetValueOrFail<string>(messageObject.GetStringProperty("portName"), "portName property is missing");
            int baudRate = messageObject.GetIntProperty("baudRate") ?? 9600;
            Parity parity = (Parity)(messageObject.GetIntProperty("parity") ?? (int)Parity.None);
            int dataBits = messageObject.GetIntProperty("dataBits") ?? 8;
            StopBits stopBits = (StopBits)(messageObject.GetIntProperty("stopBits") ?? (int)StopBits.One);

            var serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
            Guid requestId = Guid.NewGuid();

            // Building the registration attaches the DataReceived handler before the port is
            // opened, so no incoming data is missed.
            var state = new PortState(
                requestId,
                serialPort,
                new EventCallbackRegistration(serialPort, callback, PostCallbackIfNotNull)
            );
            // The state is stored before Open so that the failure path below can use the same
            // removal and cleanup as CloseSerialPort.
            lock (_lock)
            {
                portStates.Add(requestId, state);
            }

            CefV8Value result = CefV8Value.CreateObject(null, null);
            result.SetValue("portInstanceId", CefV8Value.CreateString(requestId.ToString()), CefV8PropertyAttribute.None);
            result.SetValue("portName", CefV8Value.CreateString(portName), CefV8PropertyAttribute.None);
            result.SetValue("baudRate", CefV8Value.CreateInt(baudRate), CefV8PropertyAttribute.None);
            result.SetValue("parity", CefV8Value.CreateInt((int)parity), CefV8PropertyAttribute.None);
            result.SetValue("dataBits", CefV8Value.CreateInt(dataBits), CefV8PropertyAttribute.None);
            result.SetValue("stopBits", CefV8Value.CreateInt((int)stopBits), CefV8PropertyAttribute.None);

            // Open the serial port; a port that cannot be opened is forgotten again
            try
            {
                serialPort.Open();
            }
            catch
            {
                lock (_lock)
                {
                    // On failure the entry is removed, the handler detached and the port disposed,
                    // and the exception is passed on to the page; no id survives for a port that
                    // never opened.
                    portStates.Remove(requestId);
                }
                ClosePortState(state);
                throw;
            }

            return result;
        }

        return null;
    }

    /// <summary>
    /// Runs messageCreator on a render task and passes its result to messageCallback. The token is
    /// cancelled only after the callback has returned, which signals creators such as
    /// OnDataReceived that JavaScript is done with the value.
    /// </summary>
    protected void PostCallbackIfNotNull(
        Func<CancellationToken, CefV8Value> messageCreator,
        CefV8Value? messageCallback = null)
    {
        var cts = new CancellationTokenSource();

        // After disposal nothing is posted.
        if (IsDisposed) return;

        PostRenderTask(messageContext =>
        {
            var result = messageCreator(cts.Token);
            // A null result, for example when no bytes are waiting, or a missing context or
            // callback skips the JS call, but the token is still cancelled so registered cleanup
            // still runs.
            if (result is not null && messageContext is not null && messageCallback is not null)
            {
                messageCallback.ExecuteFunction(null, new CefV8Value[] { result });
            }

            cts.Cancel();
        }, 0);
    }

    /// <summary>
    /// Ties the id given to the page to its SerialPort and to the data registration that must be
    /// disposed when the port is closed.
    /// </summary>
    private sealed class PortState
    {
        public PortState(Guid portInstanceId, SerialPort port, EventCallbackRegistration eventHandler)
        {
            EventHandler = eventHandler;
            RequestId = portInstanceId;
            Port = port;
        }

        public Guid RequestId { get; set; }

        public SerialPort Port { get; set; }

        public EventCallbackRegistration EventHandler { get; }
    }

    /// <summary>
    /// Forwards DataReceived events for one port to one JS callback through the supplied post
    /// action; Dispose detaches the handler.
    /// </summary>
    private sealed class EventCallbackRegistration : IDisposable
    {
        public EventCallbackRegistration(
            SerialPort serialPort, CefV8Value eventCallback, Action<Func<CancellationToken, CefV8Value>, CefV8Value> postCallback)
        {
            this.SerialPort = serialPort;
            this.EventCallback = eventCallback;
            this.Id = Guid.NewGuid();

            SerialPort.DataReceived += this.OnDataReceived;

            PostCallback = postCallback;
        }

        private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Events that arrive after Dispose post nothing, but reads already posted still run on
            // the render task.
            if (isDisposed) return;

            PostCallback(token =>
            {
                // The read happens on the render task, not on the event thread, so the bytes are
                // counted when the task runs; if an earlier task already drained them, the result
                // is null and no callback is made.
                int bytesToRead = SerialPort.BytesToRead;

                if (bytesToRead == 0) return null;

                byte[] buffer = new byte[bytesToRead];
                int actualBytesRead = SerialPort.Read(buffer, 0, bytesToRead);

                // 🔥 THIS IS THE TRICK: Pin the array so C++ can get the pointer
                var pinnedArray = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                nint addr = pinnedArray.AddrOfPinnedObject();

                CefV8Value arrayBuffer = CefV8Value.CreateArrayBufferWithCopy(addr, (ulong)actualBytesRead);

                // When JS is done with this buffer, unpin the array!
                token.Register(() =>
                {
                    try
                    {
                        arrayBuffer.NeuterArrayBuffer();
                        pinnedArray.Free(); // Release GC lock
                    }
                    catch { }
                });

                return arrayBuffer;
            }, EventCallback);
        }

        public Guid Id { get; }

        public SerialPort SerialPort { get; set; }

        public CefV8Value EventCallback { get; set; }

        public Action<Func<CancellationToken, CefV8Value>, CefV8Value> PostCallback { get; }

        private bool isDisposed = false;

        public void Dispose()
        {
            SerialPort.DataReceived -= this.OnDataReceived;
            isDisposed = true;
        }
    }

    /// <summary>
    /// Lists COM ports with their Plug and Play caption and, if present, USB vendor and product
    /// ids. The WMI query runs on an STA thread, and any failure gives an empty list.
    /// </summary>
    private static List<(string Port, string Description, int? UsbVendorId, int? UsbProductId)> GetPorts()
    {
        var results = new List<(string, string, int?, int?)>();

        try
        {
            results = StaThreadHelper.RunOnStaThread(() =>
            {
                var list = new List<(string, string, int?, int?)>();

                // Query the Plug and Play Manager for COM ports
                using var searcher = new ManagementObjectSearcher("SELECT Caption, DeviceID FROM Win32_PnPEntity where PNPClass='Ports'");

                foreach (ManagementObject port in searcher.Get())
                {
                    string caption = port.GetPropertyValue("Caption")?.ToString() ?? "";

                    // Regex to extract "COMx" from the caption
                    Match portIdMatch = Regex.Match(caption, @"\(COM\d+\)");
                    // Regex to extract the Vendor ID from the DeviceID
                    Match vidPidMatch = Regex.Match(port.GetPropertyValue("DeviceID")?.ToString() ?? "",
                        @"VID_([0-9A-Fa-f]{4})[&+]PID_([0-9A-Fa-f]{4})");

                    // Entries whose caption has no "(COMn)" part are skipped. Example: caption
                    // "USB Serial Device (COM3)" gives "COM3", and DeviceID
                    // "USB\VID_1A2B&PID_0010\X" gives vendor 6699 and product 16; if the ids
                    // cannot be found, both stay null.
                    if (portIdMatch.Success)
                    {
                        string portName = portIdMatch.Value.Trim('(', ')');
                        int? vid = null;
                        int? pid = null;
                        if (vidPidMatch.Success)
                        {
                            vid = Convert.ToInt32(vidPidMatch.Groups[1].Value, 16);
                            pid = Convert.ToInt32(vidPidMatch.Groups[2].Value, 16);
                        }

                        list.Add((portName, caption, vid, pid));
                    }
                }

                return list;
            });
        }
        catch
        {
        }

        return results;
    }

    /// <summary>
    /// Returns only the port names from SerialPort.GetPortNames, with no description or USB ids.
    /// </summary>
    public CefV8Value GetSerialPorts(CefV8Value obj, CefV8Value[] arguments)
    {
        string[] ports = SerialPort.GetPortNames();

        CefV8Value array = CefV8Value.CreateArray(ports.Length);

        for (int i = 0; i < ports.Length; i++)
        {
            array.SetValue(i, CefV8Value.CreateString(ports[i]));
        }

        return array;
    }

    // JS → Renderer: let the page's parent context respond to requestDevice
    // after it has shown its own chooser modal. Only honored for main-frame
    // instances created with exposeChooserResponder=true.
    public CefV8Value SerialChooserRespond(CefV8Value obj, CefV8Value[] arguments)
    {
        // Checked again here because the function object could be reached from a non-main frame;
        // such calls return false and send nothing.
        if (!Frame.IsMain)
        {
            return CefV8Value.CreateBool(false);
        }

        if (arguments.Length < 1 || !arguments[0].IsString)
        {
            return CefV8Value.CreateBool(false);
        }

        // Second argument is the chosen port; a missing or non-string value sends an empty string.
        string requestId = arguments[0].GetStringValue() ?? "";
        string selectedPort = arguments.Length >= 2 && arguments[1].IsString
            ? (arguments[1].GetStringValue() ?? "")
            : "";

        // Sends "SerialChooserResponse" to the browser process through the main frame, with the
        // request id at index 0 and the port at index 1.
        var msg = CefProcessMessage.Create("SerialChooserResponse");
        msg.Arguments!.SetString(0, requestId);
        msg.Arguments!.SetString(1, selectedPort);
        Frame.Browser!.GetMainFrame()?.SendProcessMessage(CefProcessId.Browser, msg);
        return CefV8Value.CreateBool(true);
    }

    public CefV8Value SetChooserRequestHandler(CefV8Value obj, CefV8Value[] arguments)
    {
        // A missing or non-function argument leaves the previous handler in place.
        if (arguments.Length >= 1 && arguments[0].IsFunction)
        {
            _chooserRequestHandler = arguments[0];
        }
        return null;
    }

    // Browser → Renderer: deliver a ChooserRequest so the page can popup its
    // device-selection modal. Only goes to the main-frame instance.
    internal static bool DispatchChooserRequest(string requestId, string appId, string filtersJson)
    {
        // Returns false when no main-frame instance exists or it has no function handler, so the
        // caller knows the request reached no page.
        var instance = _mainFrameInstance;
        var handler = instance?._chooserRequestHandler;
        if (instance is null || handler is null || !handler.IsFunction)
        {
            return false;
        }

        try
        {
            // The request object is built inside the posted callback; a failure while posting is
            // reported as false, not thrown.
            instance.PostCallback(() =>
            {
                var arg = CefV8Value.CreateObject(null, null);
                arg.SetValue("requestId", CefV8Value.CreateString(requestId), CefV8PropertyAttribute.None);
                arg.SetValue("appId", CefV8Value.CreateString(appId), CefV8PropertyAttribute.None);
                arg.SetValue("filtersJson", CefV8Value.CreateString(filtersJson), CefV8PropertyAttribute.None);
                return arg;
            }, handler);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Each element has port, description, usbVendorId and usbProductId; the ids are JS null when
    /// the device ID held no VID/PID pair.
    /// </summary>
    public CefV8Value GetSerialPortsWithDescription(CefV8Value obj, CefV8Value[] arguments)
    {
        var ports = GetPorts();

        // Convert to CefV8Value Array
        CefV8Value array = CefV8Value.CreateArray(ports.Count);

        for (int i = 0; i < ports.Count; i++)
        {
            var portInfo = CefV8Value.CreateObject(null, null);
            portInfo.SetValue("port", CefV8Value.CreateString(ports[i].Port), CefV8PropertyAttribute.None);
            portInfo.SetValue("description", CefV8Value.CreateString(ports[i].Description), CefV8PropertyAttribute.None);
            if (ports[i].UsbVendorId.HasValue)
            {
                portInfo.SetValue("usbVendorId", CefV8Value.CreateInt(ports[i].UsbVendorId!.Value), CefV8PropertyAttribute.None);
            }
            else
            {
                portInfo.SetValue("usbVendorId", CefV8Value.CreateNull(), CefV8PropertyAttribute.None);
            }
            if (ports[i].UsbProductId.HasValue)
            {
                portInfo.SetValue("usbProductId", CefV8Value.CreateInt(ports[i].UsbProductId!.Value), CefV8PropertyAttribute.None);
            }
            else
            {
                portInfo.SetValue("usbProductId", CefV8Value.CreateNull(), CefV8PropertyAttribute.None);
            }
            array.SetValue(i, portInfo);
        }

        return array;
    }

    /// <summary>
    /// Unknown, malformed or already closed ids are ignored, so calling it twice with the same id
    /// is harmless.
    /// </summary>
    public CefV8Value CloseSerialPort(CefV8Value obj, CefV8Value[] arguments)
    {
        if (arguments.Length >= 1 && arguments[0] is CefV8Value idArg)
        {
            if (idArg.IsString)
            {
                if (Guid.TryParse(idArg.GetStringValue(), out var id))
                {
                    PortState? state = null;
                    lock (_lock)
                    {
                        if (portStates.TryGetValue(id, out state))
                        {
                            // The entry is removed under the lock and the port is closed outside
                            // it, so a slow Close does not block other bridge calls.
                            portStates.Remove(id);
                        }
                    }
                    
                    if (state != null)
                    {
                        ClosePortState(state);
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The data handler is detached before closing so no new reads are posted for a closing port;
    /// any exception during cleanup is swallowed.
    /// </summary>
    private void ClosePortState(PortState state)
    {
        try
        {
            state.EventHandler.Dispose();
            state.Port.Close();
            state.Port.Dispose();
        }
        catch
        {
            // Ignore exceptions during cleanup
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        // The table is copied and cleared under the lock, then each port is closed outside it, as
        // CloseSerialPort does.
        List<PortState> statesToClose = new List<PortState>();
        lock (_lock)
        {
            statesToClose = portStates.Values.ToList();
            portStates.Clear();
        }
        
        foreach (var state in statesToClose)
        {
            ClosePortState(state);
        }
        disposedCancellationTokenSource.Dispose();
    }
}
