/*
 * Exposes Bluetooth LE GATT access to page JavaScript. A service is found by its advertised UUID
 * and opened. Its characteristics can then be written, read, or subscribed to for notifications,
 * and the service is finally closed. OpenBTService stores each opened service in btStates under a
 * fresh requestId, which the script must pass to every later call; reads, writes and subscriptions
 * look that id up under _lock. Asynchronous work goes to ExecuteTask as a task yielding a factory
 * that builds the V8 result, and notification values go to PostCallback as a factory plus the
 * script's callback.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using Windows.Foundation;

namespace Xilium.CefGlue.BrowserProcess.Bridges;

public class BluetoothBridge : BaseBridge
{
    /// <summary>
    /// Record for one opened service: the id handed to the script, the open GATT service, and the
    /// notification registrations started on it. Registrations are keyed by their Id, so
    /// StopReadEventsFromCharacteristic can find one by the handlerId it was given.
    /// </summary>
    class BTState
    {
        public BTState(Guid requestId, GattDeviceService service)
        {
            RequestId = requestId;
            Service = service;
        }

        public Guid RequestId { get; set; }
        public GattDeviceService Service { get; set; }

        /// <summary>
        /// Read and changed in this class only while holding the bridge's _lock.
        /// </summary>
        public Dictionary<Guid, EventCallbackRegistration> EventHandlers { get; internal set; } = new Dictionary<Guid, EventCallbackRegistration>();
    }

    /// <summary>
    /// One notification subscription on one characteristic, tied to the script callback that
    /// receives each new value. It is constructed first, then Start enables notifications, and
    /// Dispose stops delivery.
    /// </summary>
    class EventCallbackRegistration : IDisposable
    {
        public EventCallbackRegistration(
            GattCharacteristic characteristic,
            CefV8Value eventCallback,
            Action<Func<CancellationToken, CefV8Value>, CefV8Value> postCallback)
        {
            Characteristic = characteristic;
            EventCallback = eventCallback;
            // A fresh Guid per registration becomes the handlerId returned to the script, so two
            // subscriptions on the same characteristic stay distinct.
            Id = Guid.NewGuid();
            PostCallback = postCallback;
        }

        public Guid Id { get; }
        public GattCharacteristic Characteristic { get; set; }
        public CefV8Value EventCallback { get; set; }

        private readonly Action<Func<CancellationToken, CefV8Value>, CefV8Value> PostCallback;

        /// <summary>
        /// Reads the Client Characteristic Configuration descriptor and writes Notify only when it
        /// holds another value, such as None or Indicate. The write result goes through
        /// EnsureSuccess before the ValueChanged handler is attached last, so a characteristic
        /// whose configuration could not be set gets no handler.
        /// </summary>
        public async Task Start()
        {
            var cha = Characteristic;
            GattReadClientCharacteristicConfigurationDescriptorResult value = await cha.ReadClientCharacteristicConfigurationDescriptorAsync();
            if (value.ClientCharacteristicConfigurationDescriptor != GattClientCharacteristicConfigurationDescriptorValue.Notify)
            {
                var res = await cha.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                res.EnsureSuccess();
            }

            cha.ValueChanged += Characteristic_ValueChanged;
        }

        /// <summary>
        /// Set by Dispose and checked at the start of each ValueChanged call, so an event raised
        /// during or after unsubscribing posts nothing.
        /// </summary>
        bool isDisposed = false;
        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            if (isDisposed)
            {
                return;
            }
            // The value is not turned into a V8 value here. Instead a factory is posted together
            // with the script callback, and the factory builds the ArrayBuffer when it is invoked
            // with a token.
            this.PostCallback((token) =>
            {
                // Copying to a managed array and pinning it gives CreateArrayBufferWithCopy a
                // stable pointer. For example, a 4-byte notification yields a 4-byte ArrayBuffer.
                var bytes = args.CharacteristicValue.ToArray();
                var pinnedArray = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                IntPtr pointer = pinnedArray.AddrOfPinnedObject();
                var buffer = CefV8Value.CreateArrayBufferWithCopy(pointer, (ulong)bytes.Length);
                // When the token is cancelled, the buffer is neutered and the pin released; any
                // exception during that cleanup is ignored.
                token.Register(() =>
                {
                    try
                    {
                        buffer.NeuterArrayBuffer();
                        pinnedArray.Free();
                    }
                    catch
                    {

                    }
                });
                return buffer;
            }, this.EventCallback);
        }

        /// <summary>
        /// Sets the flag before removing the handler, so a ValueChanged call already under way
        /// returns without posting.
        /// </summary>
        public void Dispose()
        {
            isDisposed = true;
            Characteristic.ValueChanged -= Characteristic_ValueChanged;
        }
    }


    /// <summary>
    /// Wraps the "bluetooth" object created under parentBridge; bridge holds that handler's Bridge
    /// value.
    /// </summary>
    private V8Handler handler;
    private CefV8Value bridge;

    private CancellationTokenSource disposedCancellationTokenSource;

    /// <summary>
    /// Opened services keyed by requestId. Every access in this class takes _lock, including the
    /// one from the asynchronous body of OpenBTService.
    /// </summary>
    private Dictionary<Guid, BTState> btStates;
    private object _lock = new object();

    /// <summary>
    /// Registers the six script-callable functions on the "bluetooth" object. All but
    /// StartReadEventsFromCharacteristic return null to the script; the asynchronous ones hand
    /// their callback argument to ExecuteTask.
    /// </summary>
    public BluetoothBridge(CefFrame frame, CefV8Value parentBridge) : base(frame)
    {
        this.handler = new V8Handler(parentBridge, "bluetooth");
        this.bridge = this.handler.Bridge;
        this.handler.RegisterJsFunction(OpenBTService, "OpenBTService");
        this.handler.RegisterJsFunction(CloseBTService, "CloseBTService");
        this.handler.RegisterJsFunction(WriteToCharacteristic, "WriteToCharacteristic");
        this.handler.RegisterJsFunction(ReadFromCharacteristic, "ReadFromCharacteristic");
        this.handler.RegisterJsFunction(StartReadEventsFromCharacteristic, "StartReadEventsFromCharacteristic");
        this.handler.RegisterJsFunction(StopReadEventsFromCharacteristic, "StopReadEventsFromCharacteristic");

        this.disposedCancellationTokenSource = new CancellationTokenSource();
        this.btStates = new Dictionary<Guid, BTState>();
    }

    /// <summary>
    /// Describes one characteristic for the script. properties is the flags enum's ToString text,
    /// so Read and Notify together give "Read, Notify". description is null when the characteristic
    /// has no user description.
    /// </summary>
    public static CefV8Value CharacteristicsToV8Value(GattCharacteristic gc)
    {
        var cef = CefV8Value.CreateObject();
        cef.SetValue("properties", CefV8Value.CreateString(gc.CharacteristicProperties.ToString()));
        cef.SetValue("uuid", CefV8Value.CreateString(gc.Uuid.ToString()));
        cef.SetValue("description", gc.UserDescription == null ? CefV8Value.CreateNull() : CefV8Value.CreateString(gc.UserDescription));
        return cef;
    }

    /// <summary>
    /// Expects a config object with requestId, uuid, bufferLength and bufferCallback, plus an
    /// optional completion callback passed to ExecuteTask; with no arguments it does nothing. The
    /// bytes to write are obtained by lending the script a zero-filled ArrayBuffer of bufferLength
    /// bytes to fill in.
    /// </summary>
    public CefV8Value WriteToCharacteristic(CefV8Value obj, CefV8Value[] arguments)
    {
        if (arguments.Length >= 1)
        {
            var config = arguments[0];
            var func = arguments.Length > 1 ? arguments[1] : null;

            if (
                !Guid.TryParse(config.GetStringProperty("requestId").GetValueOrFail("requestId is missing"), out var requestId)
            )
            {
                throw new Exception("requestId must be an UUID");
            }

            if (
                !Guid.TryParse(config.GetStringProperty("uuid").GetValueOrFail("uuid is missing"), out var characteristicId)
            )
            {
                throw new Exception("uuid must be an UUID");
            }

            int bufferLength = config.GetIntProperty("bufferLength").GetValueOrFail("bufferLength is missing");
            var bufferCallback = config.GetFunctionProperty("bufferCallback").GetValueOrFail("bufferCallback is missing");

            // Zero is allowed and leads to an empty write; a negative length is rejected before
            // the array is allocated.
            if (bufferLength < 0)
            {
                throw new Exception("bufferLength must not be negative");
            }

            var bytes = new byte[bufferLength];
            var pinnedArray = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                IntPtr pointer = pinnedArray.AddrOfPinnedObject();

                // The script fills the buffer inside bufferCallback, and its contents are then
                // copied back into bytes. Example: bufferLength 3 and a callback doing new
                // Uint8Array(b).set([1,2,3]) give bytes {1,2,3}; bytes left untouched stay 0.
                var buffer = CefV8Value.CreateArrayBufferWithCopy(pointer, (ulong)bufferLength);
                bufferCallback.ExecuteFunction(null, new CefV8Value[] { buffer });
                Marshal.Copy(buffer.GetArrayBufferData(), bytes, 0, bufferLength);

                // Neutering detaches the buffer so the script cannot keep using it after the copy.
                buffer.NeuterArrayBuffer();
            }
            finally
            {
                pinnedArray.Free();
            }

            // The service lookup happens after bufferCallback has run, so an unknown requestId is
            // reported only after the script has filled the buffer.
            BTState btState;
            lock (_lock)
            {
                if (!btStates.TryGetValue(requestId, out btState))
                {
                    throw new Exception("No opened service with this requestId");
                }
            }

            // Runs through ExecuteTask. The characteristic is looked up on the opened service by
            // uuid, and the first one whose Uuid matches receives the bytes. EnsureSuccess checks
            // the write status before the factory producing { isSuccess: true } is returned.
            async Task<Func<CefV8Value>> WriteValue()
            {
                var gattCharacteristicsResult = await btState.Service.GetCharacteristicsForUuidAsync(characteristicId);
                var retrievedCharacteristics = gattCharacteristicsResult.Characteristics;
                GattCharacteristic gc = retrievedCharacteristics.FirstOrDefault(c => c.Uuid == characteristicId);
                if (gc == null)
                {
                    throw new Exception("No characteristic found with this id");
                }
                (await gc.WriteValueAsync(bytes.AsBuffer())).EnsureSuccess();
                return () =>
                {
                    var obj = CefV8Value.CreateObject();
                    obj.SetValue("isSuccess", CefV8Value.CreateBool(true));
                    return obj;
                };
            }
            ExecuteTask(func, WriteValue);
        }
        return null;
    }

    /// <summary>
    /// Needs the config object and a second argument that goes to ExecuteTask; with fewer than two
    /// arguments nothing happens. The service is resolved before the task starts, so an unknown
    /// requestId throws to the caller at once.
    /// </summary>
    public CefV8Value ReadFromCharacteristic(CefV8Value obj, CefV8Value[] arguments)
    {
        if (arguments.Length >= 2)
        {
            CefV8Value first = arguments[0];
            CefV8Value second = arguments[1];

            if (
                !Guid.TryParse(first.GetStringProperty("requestId").GetValueOrFail("requestId is missing"), out var requestId)
            )
            {
                throw new Exception("requestId must be an UUID");
            }

            if (
                !Guid.TryParse(first.GetStringProperty("uuid").GetValueOrFail("uuid is missing"), out var characteristicId)
            )
            {
                throw new Exception("uuid must be an UUID");
            }

            BTState btState;
            lock (_lock)
            {
                if (!btStates.TryGetValue(requestId, out btState))
                {
                    throw new Exception("No opened service with this requestId");
                }
            }

            // The token comes from ExecuteTask and is used only to bound the lifetime of the
            // ArrayBuffer built from the read value.
            async Task<Func<CefV8Value>> ReadValue(CancellationToken ct)
            {
                var gattCharacteristicsResult = await btState.Service.GetCharacteristicsForUuidAsync(characteristicId);
                var retrievedCharacteristics = gattCharacteristicsResult.Characteristics;
                GattCharacteristic gc = retrievedCharacteristics.FirstOrDefault(c => c.Uuid == characteristicId);
                if (gc == null)
                {
                    throw new Exception("No characteristic found with this id");
                }
                // A failed read throws with its status; res is checked for null inside the
                // returned delegate; for a non-null res the read bytes are copied into a new
                // ArrayBuffer that is released when ct is cancelled.
                var res = await gc.ReadValueAsync();
                res.Status.EnsureSuccess();
                return () =>
                {
                    if (res != null)
                    {
                        var bytes = res.Value.ToArray();
                        var pinnedArray = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                        IntPtr pointer = pinnedArray.AddrOfPinnedObject();
                        var buffer = CefV8Value.CreateArrayBufferWithCopy(pointer, (ulong)bytes.Length);
                        ct.Register(() =>
                        {
                            try
                            {
                                buffer.NeuterArrayBuffer();
                                pinnedArray.Free();
                            }
                            catch
                            {

                            }
                        });
                        return buffer;
                    }
                    return CefV8Value.CreateNull();
                };
            }
            ExecuteTask(second, ReadValue);
        }
        return null;
    }

    /// <summary>
    /// Looks up the service and characteristic, records a new registration, and returns { handlerId
    /// } at once. The script passes that id with requestId to StopReadEventsFromCharacteristic.
    /// </summary>
    public CefV8Value StartReadEventsFromCharacteristic(CefV8Value obj, CefV8Value[] arguments)
    {
        if (arguments.Length >= 1)
        {
            CefV8Value first = arguments[0];

            if (
                !Guid.TryParse(first.GetStringProperty("requestId").GetValueOrFail("requestId is missing"), out var requestId)
            )
            {
                throw new Exception("requestId must be an UUID");
            }

            if (
                !Guid.TryParse(first.GetStringProperty("uuid").GetValueOrFail("uuid is missing"), out var characteristicId)
            )
            {
                throw new Exception("uuid must be an UUID");
            }

            var callback = first.GetFunctionProperty("callback").GetValueOrFail("callback is missing");

            BTState btState;

            GattCharacteristic gc;

            lock (_lock)
            {
                if (!btStates.TryGetValue(requestId, out btState) || btState == null)
                {
                    throw new Exception("No opened service with this requestId");
                }
            }

            // Uses the blocking lookup rather than the async one used for reads and writes, so no
            // await is needed before returning handlerId.
            gc = btState
                .Service.GetCharacteristics(characteristicId)
                .FirstOrDefault(c => c.Uuid == characteristicId);
            if (gc == null)
            {
                throw new Exception("No characteristic found with this id");
            }

            var handler = new EventCallbackRegistration(
                gc,
                callback,
                PostCallback);

            // Added before Start runs so that both the fault continuation below and a Stop call
            // can find it by Id.
            lock (_lock)
            {
                btState.EventHandlers.Add(handler.Id, handler);
            }

            var result = CefV8Value.CreateObject();
            result.SetValue("handlerId", CefV8Value.CreateString(handler.Id.ToString()));

            // Start is not awaited; handlerId is returned immediately while the descriptor write
            // runs in the background. A start that fails takes its registration away again.
            handler.Start().ContinueWith(_ =>
            {
                lock (_lock)
                {
                    btState.EventHandlers.Remove(handler.Id);
                }
                handler.Dispose();
            }, TaskContinuationOptions.OnlyOnFaulted);
            return result;
        }
        return null;
    }

    /// <summary>
    /// Needs requestId and the handlerId from StartReadEventsFromCharacteristic, and throws if
    /// either is unknown. A found handler is removed under the lock and disposed outside it, so a
    /// second Stop with the same id throws.
    /// </summary>
    public CefV8Value StopReadEventsFromCharacteristic(CefV8Value obj, CefV8Value[] arguments)
    {
        if (arguments.Length >= 1)
        {
            CefV8Value first = arguments[0];

            if (
                !Guid.TryParse(first.GetStringProperty("requestId").GetValueOrFail("requestId is missing"), out var requestId)
            )
            {
                throw new Exception("requestId must be an UUID");
            }

            if (
                !Guid.TryParse(first.GetStringProperty("handlerId").GetValueOrFail("handlerId is missing"), out var handlerId)
            )
            {
                throw new Exception("handlerId must be an UUID");
            }

            EventCallbackRegistration handler = null;

            lock (_lock)
            {
                if (!btStates.TryGetValue(requestId, out var btState) || btState == null)
                {
                    throw new Exception("No opened service with this requestId");
                }

                if (!btState.EventHandlers.TryGetValue(handlerId, out handler))
                {
                    throw new Exception("No event handler found with this handlerId");
                }
                btState.EventHandlers.Remove(handlerId);
            }

            handler.Dispose();
        }
        return null;
    }

    /// <summary>
    /// Takes a { serviceId } object and a callback argument for ExecuteTask; the scan can take up
    /// to ten seconds. On success a new requestId is stored and the factory returns { requestId,
    /// characteristics }; if no service is found, it returns null.
    /// </summary>
    public CefV8Value OpenBTService(CefV8Value obj, CefV8Value[] arguments)
    {
        Guid serviceId;
        if (arguments.Length >= 2)
        {
            CefV8Value first = arguments[0];
            CefV8Value second = arguments[1];

            if (
                !Guid.TryParse(first.GetStringProperty("serviceId").GetValueOrFail("serviceId is missing"), out serviceId)
            )
            {
                throw new Exception("serviceId must be an UUID");
            }

            ExecuteTask(second, async () =>
            {
                var service = await FindService(serviceId);
                if (service != null)
                {
                    var requestId = Guid.NewGuid();
                    var btState = new BTState(requestId, service);

                    // The state is stored before the result factory runs, so the requestId is
                    // already valid when the script receives it.
                    lock (_lock)
                    {
                        btStates.Add(requestId, btState);
                    }

                    return () =>
                    {
                        // GetAllCharacteristics is called inside the factory, so the
                        // characteristic objects are built only when the factory is invoked.
                        CefV8Value[] characteristicValues = service
                            .GetAllCharacteristics()
                            .ToArray()
                            .Select(CharacteristicsToV8Value)
                            .ToArray();
                        var arrayCharacteristics = CefV8Value.CreateArray(characteristicValues.Length);
                        for (int i = 0; i < characteristicValues.Length; i++)
                        {
                            arrayCharacteristics.SetValue(i, characteristicValues[i]);
                        }

                        var obj = CefV8Value.CreateObject();
                        obj.SetValue("requestId", CefV8Value.CreateString(requestId.ToString()));
                        obj.SetValue("characteristics", arrayCharacteristics);
                        return obj;
                    };
                }

                return () =>
                {
                    return CefV8Value.CreateNull();
                };
            });
        }
        return null;
    }

    /// <summary>
    /// Takes the requestId string itself, not an object. A non-string, malformed or unknown id is
    /// silently ignored, so closing the same id a second time has no effect.
    /// </summary>
    public CefV8Value CloseBTService(CefV8Value obj, CefV8Value[] arguments)
    {
        if (arguments.Length >= 1)
        {
            CefV8Value first = arguments[0];

            if (
                first.IsString
                    && Guid.TryParse(first.GetStringValue(), out var requestId)
            )
            {
                BTState state = null;
                lock (_lock)
                {
                    if (btStates.TryGetValue(requestId, out state))
                    {
                        btStates.Remove(requestId);
                    }
                }

                if (state != null)
                {
                    CloseBTState(state);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Releases the session, device and service in that order, then each notification registration.
    /// Any exception is swallowed, which also skips the steps after the one that threw.
    /// </summary>
    private void CloseBTState(BTState state)
    {
        try
        {
            state.Service.Session.Dispose();
            state.Service.Device.Dispose();
            state.Service.Dispose();

            foreach (var registration in state.EventHandlers)
            {
                registration.Value.Dispose();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Scans actively for an advertisement listing serviceId for at most 10 seconds, and uses the
    /// first matching advertiser's address. Returns null on timeout, when no device or matching
    /// service is found, or when the service cannot be opened for shared read and write.
    /// </summary>
    public async Task<GattDeviceService> FindService(Guid serviceId)
    {
        var watcher = new BluetoothLEAdvertisementWatcher();
        var tcs = new TaskCompletionSource<ulong?>();
        // After 10000 ms the result is set to null if nothing arrived first, and the watcher is
        // stopped. TrySetResult lets the timeout or the first advertisement win, whichever comes
        // first; later calls change nothing.
        _ = Task.Run(async () =>
        {
            await Task.Delay(10000);
            tcs.TrySetResult(null);
            watcher.Stop();
        });

        watcher.ScanningMode = BluetoothLEScanningMode.Active;
        watcher.AdvertisementFilter = new BluetoothLEAdvertisementFilter
        {
            Advertisement = new BluetoothLEAdvertisement()
            {
                ServiceUuids = { serviceId }
            }
        };
        // Every matching advertisement calls TrySetResult, but only the first sets the address.
        watcher.Received += (sender, args) => tcs.TrySetResult(args.BluetoothAddress);
        watcher.Start();

        var bluetoothAddress = await tcs.Task;
        if (bluetoothAddress == null)
        {
            return null;
        }

        var remoteDevice = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress.Value);
        if (remoteDevice == null)
        {
            return null;
        }

        var gattServicesResult = await remoteDevice.GetGattServicesForUuidAsync(serviceId);
        var service = gattServicesResult.Services.FirstOrDefault(svc => svc.Uuid == serviceId);
        if (service != null)
        {
            // The service returned here stays open; its Session and Device are disposed later by
            // CloseBTState.
            var accessStatus = await service.OpenAsync(GattSharingMode.SharedReadAndWrite);
            if (accessStatus != GattOpenStatus.Success)
            {
                remoteDevice.Dispose();
                return null;
            }

            return service;
        }
        remoteDevice.Dispose();
        return null;
    }

    /// <summary>
    /// Snapshots and clears btStates under the lock, then closes each state outside it, so service
    /// teardown never runs while _lock is held.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        List<BTState> states;
        lock (_lock)
        {
            states = btStates.Values.ToList();
            btStates.Clear();
        }

        foreach (var state in states)
        {
            CloseBTState(state);
        }

        disposedCancellationTokenSource.Dispose();
    }
}
