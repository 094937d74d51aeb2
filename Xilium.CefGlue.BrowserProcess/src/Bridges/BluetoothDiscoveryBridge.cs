using System;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;
using Buffer = System.Buffer;

namespace Xilium.CefGlue.BrowserProcess.Bridges;

public class BluetoothDiscoveryBridge : BaseBridge
{
    /// <summary>
    /// One lock guards all static state, because the publisher, the provider and the latest data
    /// are shared by every bridge instance.
    /// </summary>
    private static readonly object _staticLock = new object();
    private static string lastData = null;

    private readonly V8Handler handler;
    private readonly CefV8Value bridge;

    private static GattServiceProvider serviceProvider;
    private static GattLocalCharacteristic codeCharacteristic;
    /// <summary>
    /// Lets one EnsureGattServiceAsync run at a time, so two bridges starting together do not both
    /// create the provider and the characteristic.
    /// </summary>
    private static readonly SemaphoreSlim gattServiceSetup = new SemaphoreSlim(1, 1);
    /// <summary>
    /// These UUIDs identify the service and characteristic that scanners look for. Changing them
    /// breaks pairing with existing peers.
    /// </summary>
    private static readonly Guid galtaroBluetoothService = new("50e2c170-ca3d-48d5-bfe3-c93a3e571110");
    private static readonly Guid galtaroDiscoveryCharacteristic = new("50e2c170-ca3d-48d5-bfe3-c93a3e571111");

    // ---------------------------------------------------------------------
    // Manufacturer-data advertising
    //
    // 0xFFFF is the reserved "Test" company id.
    //
    // Layout (must be ≤ 24B total):
    //
    //   offset 0 : version flag (1B) = 0x02
    //   offset 1 : code length (1B)                  // ASCII octets in code segment
    //   offset 2 : code (L bytes, ASCII)
    //   offset 2+L:
    //   3 bytes: colour.rgb                          // 000000..FFFFFF
    //   then the device's friendly name, UTF-8, truncated so the whole
    //   payload still fits under the 24B budget.
    private const ushort ManufacturerCompanyId = 0xFFFF;
    private const byte AdvProtocolVersion = 2;            // v2: code + RGB + optional name
    /// <summary>
    /// The total advertising payload is 31 bytes, and the AD headers and flags take the rest, which
    /// leaves this budget for the manufacturer data.
    /// </summary>
    private const int ManufacturerDataMaxBytes = 24;      // BLE legacy ADV total

    // BLE publisher state — only one advert set active at a time.
    // On each SetLastData call the publisher is rebuilt when the payload changed.
    private static BluetoothLEAdvertisementPublisher advPublisher;
    private static byte[] advPayload;        // last bytes added to advPublisher
    private static bool advertisingEnabled;  // set by StartAdvertising()

    // Name/code/color parsed from the JSON payload. Updated by SetLastData.
    private static string lastName;
    private static string lastCode;
    private static string lastColor;

    /// <summary>
    /// This is diagnostic only. It is written on each read and shown by GetLogs.
    /// </summary>
    private static string _lastReadRequest = "";

    // =====================================================================
    // Diagnostic logging for Bluetooth discovery.
    //
    // Enabled by the presence of a flag file at <BasePath>/log. When enabled,
    // every bluetooth discovery event is appended to
    // <BasePath>/bluetooth_discovery.log.
    // =====================================================================
    private const long LogMaxBytes = 10L * 1024 * 1024;
    private static bool? _loggingEnabled = null;

    private static string LogFlagPath =>
        System.IO.Path.Combine(PathFormatter.Instance.BasePath, "log");

    private static string LogFilePath =>
        System.IO.Path.Combine(PathFormatter.Instance.BasePath, "bluetooth_discovery.log");

    private static bool LoggingEnabled
    {
        get
        {
            // The flag file is checked only once per process. Creating or deleting it later has no
            // effect until restart.
            _loggingEnabled ??= System.IO.File.Exists(LogFlagPath);
            return _loggingEnabled.Value;
        }
    }

    private static void Log(string message)
    {
        if (!LoggingEnabled) return;
        try
        {
            var logFile = new System.IO.FileInfo(LogFilePath);
            // Only one rotated file is kept, so the log takes at most about twice LogMaxBytes on
            // disk. The size check happens before writing, so a single append may push the file
            // past the limit.
            if (logFile.Exists && logFile.Length > LogMaxBytes)
                System.IO.File.Move(LogFilePath, LogFilePath + ".old", overwrite: true);

            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            System.IO.File.AppendAllText(LogFilePath, $"[{timestamp}] {message}{Environment.NewLine}");
        }
        catch
        {
            // Never let logging failures break anything - just silently ignore
        }
    }

    /// <summary>
    /// This takes a consistent snapshot under the same lock that writers use.
    /// </summary>
    public CefV8Value GetLogs(CefV8Value obj, CefV8Value[] arguments)
    {
        lock (_staticLock)
        {
            return CefV8Value.CreateString(
                $"serviceExists: {serviceProvider != null}\n" +
                $"publisherExists: {advPublisher != null}\n" +
                $"publisherStatus: {advPublisher?.Status}\n" +
                $"advertisingEnabled: {advertisingEnabled}\n" +
                $"lastCode: {lastCode}\n" +
                $"lastName: {lastName}\n" +
                $"lastReadRequest: {_lastReadRequest}");
        }
    }

    public BluetoothDiscoveryBridge(CefFrame frame, CefV8Value parentBridge) : base(frame)
    {
        Log($"BluetoothDiscoveryBridge constructor started. LoggingEnabled={LoggingEnabled}, BasePath={PathFormatter.Instance.BasePath}");

        handler = new V8Handler(parentBridge, @"bluetoothDiscovery");
        bridge = handler.Bridge;

        handler.RegisterJsFunction(SetLastData, @"SetLastData");
        handler.RegisterJsFunction(StartAdvertising, @"StartAdvertising");
        handler.RegisterJsFunction(StopAdvertising, @"StopAdvertising");

        // Just for debugging
        handler.RegisterJsFunction(GetLogs, @"GetLogs");

        Log("Calling InitialiseDiscovery...");
        InitialiseDiscovery();
    }

    // Stores the JSON payload that is served on GATT read requests and
    // refreshes the manufacturer-data advertisement from it.
    public CefV8Value SetLastData(CefV8Value obj, CefV8Value[] arguments)
    {
        Log($"SetLastData called. Arguments count: {arguments.Length}");
        if (arguments.Length >= 1)
        {
            // The string is stored as-is for GATT reads even if it is not valid JSON. Only the
            // advert depends on parsing.
            string data = arguments[0].GetStringValue().GetValueOrFail(@"data is missing");
            lock (_staticLock)
            {
                lastData = data;
            }
            // This logs the length in chars of the raw string that read requests will serve.
            Log($"SetLastData: data length={data?.Length ?? 0}");
            ParseAndStorePayload(data);
            RefreshManufacturerAdvertisement();
        }

        return null;
    }

    public CefV8Value StartAdvertising(CefV8Value obj, CefV8Value[] arguments)
    {
        Log("StartAdvertising called");
        try {
            lock (_staticLock) { advertisingEnabled = true; }
            // The JS-visible flag is set before the hardware calls, so it reads true even if
            // starting later fails and is only logged.
            bridge.SetValue("isAdvertising", CefV8Value.CreateBool(true), CefV8PropertyAttribute.None);
            RefreshManufacturerAdvertisement();   // start BLE ADV
            StartGattAdvertising();                 // start GATT ADV
            Log($"StartAdvertising: advertisingEnabled=true, manufacturer + GATT advertising requested");
        } catch (Exception ex) {
            Log("StartAdvertising EXCEPTION: " + ex.GetType().Name + ": " + ex.Message);
        }
        return null;
    }

    public CefV8Value StopAdvertising(CefV8Value obj, CefV8Value[] arguments)
    {
        Log("StopAdvertising called");
        bridge.SetValue("isAdvertising", CefV8Value.CreateBool(false), CefV8PropertyAttribute.None);
        // The flag is cleared before stopping, so a refresh racing with this call returns early
        // instead of restarting the publisher.
        lock (_staticLock) { advertisingEnabled = false; }
        StopManufacturerAdvertisement();        // stop BLE manufacturer data ADV
        StopGattAdvertising();                  // stop GATT ADV
        return null;
    }

    // Advertising is not stopped on Dispose: the publisher and the service
    // provider are static and persist across navigations.
    protected override void Dispose(bool disposing)
    {
        Log("Dispose called - NOT stopping advertising (publisher + service provider are static and persist)");
        base.Dispose(disposing);
    }

    private static async void HandleAccInfoRead(GattLocalCharacteristic characteristic, GattReadRequestedEventArgs args)
    {
        Log($"ReadRequested from DeviceId: {args.Session.DeviceId.Id}");
        // The deferral keeps the read request open across the awaits below. Disposing it completes
        // the request on every exit path, including the early return when the request is null.
        using var deferral = args.GetDeferral();
        string payload;
        lock (_staticLock)
        {
            _lastReadRequest = DateTime.Now + " " + args.Session.DeviceId.Id;
            // The payload is snapshotted under the lock, so a concurrent SetLastData cannot change
            // the value between reading it and responding. A null value becomes an empty string so
            // the response is never null.
            payload = lastData ?? "";
        }
        var request = await args.GetRequestAsync();
        if (request == null)
        {
            Log("ReadRequested: GetRequestAsync returned null");
            return;
        }
        // If the session has already been torn down (timeout, disconnect),
        // responding throws; log it and let the central retry the read.
        try
        {
            // DataWriter.WriteString uses UTF-8 by default, so the central receives the JSON as
            // UTF-8 bytes. The logged length counts chars, not bytes.
            request.RespondWithValue(GetStringBuffer(payload));
            Log($"ReadRequested: responded with {payload.Length} chars");
        }
        catch (System.Runtime.InteropServices.COMException comEx)
        {
            Log($"ReadRequested: response FAILED (timeout/disconnected): {comEx.Message}");
        }
    }

    /// <summary>
    /// This is fire-and-forget: the constructor returns before the service provider exists.
    /// StartGattAdvertising covers that gap by starting advertising once creation finishes.
    /// </summary>
    private static async void InitialiseDiscovery()
    {
        Log($"InitialiseDiscovery started");
        try
        {
            try
            {
                var adapter = await BluetoothAdapter.GetDefaultAsync();
                if (adapter == null)
                {
                    Log("ERROR: No Bluetooth adapter found");
                }
                else
                {
                    Log($"Bluetooth adapter found: Address={adapter.BluetoothAddress:X12}, " +
                        $"IsLowEnergySupported={adapter.IsLowEnergySupported}, " +
                        $"IsPeripheralRoleSupported={adapter.IsPeripheralRoleSupported}, " +
                        $"IsCentralRoleSupported={adapter.IsCentralRoleSupported}");
                    var radio = await adapter.GetRadioAsync();
                    if (radio != null)
                        Log($"Bluetooth radio: Name={radio.Name}, State={radio.State}, Kind={radio.Kind}");
                    else
                        Log("WARNING: Could not get Bluetooth radio");
                }
            }
            catch (Exception adapterEx)
            {
                Log("WARNING: Could not check Bluetooth adapter: " + adapterEx.Message);
            }

            await gattServiceSetup.WaitAsync();
            try { await EnsureGattServiceAsync(); }
            finally { gattServiceSetup.Release(); }
            Log($"InitialiseDiscovery completed (manufacturer-data advertising + GATT service)");
        }
        catch (Exception ex)
        {
            Log($"InitialiseDiscovery EXCEPTION: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
        }
    }

    /// <summary>
    /// Creates the GattServiceProvider and the pairing-code characteristic if
    /// they haven't been created yet, then starts GATT advertising.
    /// </summary>
    private static async Task EnsureGattServiceAsync() {
        bool created;
        // The lock is never held across an await. The check and the creation that follows it are
        // therefore two separate steps, kept together by the caller holding gattServiceSetup.
        lock (_staticLock) { created = serviceProvider != null; }
        if (!created) {
            Log($"Creating GattServiceProvider with UUID: {galtaroBluetoothService}");
            var providerResult = await GattServiceProvider.CreateAsync(galtaroBluetoothService);
            Log($"GattServiceProvider.CreateAsync result: Error={providerResult.Error}");
            if (providerResult.Error != BluetoothError.Success) {
                Log($"GattServiceProvider creation FAILED with error: {providerResult.Error}");
                return;
            }
            lock (_staticLock) { serviceProvider = providerResult.ServiceProvider; }
            providerResult.ServiceProvider.AdvertisementStatusChanged += (sender, args) => {
                Log($"GATT AdvertisementStatusChanged: NewStatus={sender.AdvertisementStatus}");
            };
        }

        bool hasChar;
        GattServiceProvider provider;
        lock (_staticLock) {
            hasChar = codeCharacteristic != null;
            provider = serviceProvider;
        }
        // The provider is null here when an earlier creation failed. The characteristic is then
        // skipped, and a later EnsureGattServiceAsync retries both.
        if (!hasChar && provider != null) {
            Log($"Creating characteristic with UUID: {galtaroDiscoveryCharacteristic}");
            var characteristicResult = await provider.Service.CreateCharacteristicAsync(galtaroDiscoveryCharacteristic,
                new GattLocalCharacteristicParameters {
                    CharacteristicProperties = GattCharacteristicProperties.Read
                        | GattCharacteristicProperties.Notify,
                    WriteProtectionLevel = GattProtectionLevel.Plain,
                    UserDescription = "braroNo - Pairing Code"
                });
            Log($"CreateCharacteristicAsync result: Error={characteristicResult.Error}");
            if (characteristicResult.Error != BluetoothError.Success) {
                Log($"Characteristic creation FAILED with error: {characteristicResult.Error}");
                return;
            }
            lock (_staticLock) { codeCharacteristic = characteristicResult.Characteristic; }
            characteristicResult.Characteristic.ReadRequested += HandleAccInfoRead;
        }

        // This call only starts advertising if StartAdvertising has already set the flag.
        // Otherwise the service stays registered but not advertised.
        StartGattAdvertising();
    }

    // ------------------------------------------------------------------
    // GATT advertising — controls whether the service UUID is advertised.
    // Safe to call repeatedly; no-ops if already in the target state.
    // ------------------------------------------------------------------
    private static void StartGattAdvertising() {
        GattServiceProvider provider;
        bool enabled;
        lock (_staticLock) { provider = serviceProvider; enabled = advertisingEnabled; }
        if (provider == null) {
            Log("StartGattAdvertising: serviceProvider not ready yet (will start once created)");
            return;
        }
        // A provider that exists but has advertising disabled is left as it is, so this method can
        // be called from setup without advertising anything prematurely.
        if (!enabled) return;
        try {
            // Both started states count as running, so repeated calls never restart an advert that
            // is already active.
            if (provider.AdvertisementStatus != GattServiceProviderAdvertisementStatus.Started &&
                provider.AdvertisementStatus != GattServiceProviderAdvertisementStatus.StartedWithoutAllAdvertisementData) {
                provider.StartAdvertising(new GattServiceProviderAdvertisingParameters {
                    IsConnectable = true,
                    IsDiscoverable = true
                });
                Log($"StartGattAdvertising: GATT advertising started, status={provider.AdvertisementStatus}");
            }
        } catch (Exception ex) {
            Log("StartGattAdvertising EXCEPTION: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static void StopGattAdvertising() {
        GattServiceProvider provider;
        lock (_staticLock) { provider = serviceProvider; }
        if (provider == null) return;
        try {
            if (provider.AdvertisementStatus == GattServiceProviderAdvertisementStatus.Started ||
                provider.AdvertisementStatus == GattServiceProviderAdvertisementStatus.StartedWithoutAllAdvertisementData) {
                provider.StopAdvertising();
                Log($"StopGattAdvertising: GATT advertising stopped, status={provider.AdvertisementStatus}");
            }
        } catch (Exception ex) {
            Log("StopGattAdvertising EXCEPTION: " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    // ---------------------------------------------------------------------
    // BLE-stack advertising (manufacturer data) carrying code, colour and
    // name, so scanners can find this device without connecting.
    // ---------------------------------------------------------------------
    private static void RefreshManufacturerAdvertisement() {
        bool enabled;
        string name, code, color;
        lock (_staticLock) { enabled = advertisingEnabled; name = lastName; code = lastCode; color = lastColor; }
        // While advertising is off, new data is only stored. StartAdvertising builds the advert
        // from the latest parsed fields.
        if (!enabled) return;
        // A missing or empty code means there is nothing to pair with, so any current advert is
        // withdrawn instead of advertising a name and colour alone.
        if (string.IsNullOrEmpty(code)) { StopManufacturerAdvertisement(); return; }

        try {
            // ASCII encoding turns each non-ASCII char into a single '?' byte, so the byte count
            // always equals code.Length.
            var codeBytes = Encoding.ASCII.GetBytes(code);
            var rgb = ParseHexColor(color);

            // version, codeLen, code, rgb
            int fixedFields = 2 + codeBytes.Length + 3;
            // The fixed fields are version (1), code length (1), the code and the RGB triple (3),
            // so the code may be at most 19 ASCII bytes. For example, code "AB12" gives 2 + 4 + 3
            // = 9 bytes, which leaves 15 bytes for the name. A longer code stops any running
            // advert rather than sending a truncated code.
            if (fixedFields > ManufacturerDataMaxBytes) {
                Log($"RefreshManufacturerAdvertisement: code too long ({codeBytes.Length}B) for the {ManufacturerDataMaxBytes}B budget — skipping advertisement");
                StopManufacturerAdvertisement();
                return;
            }

            // Whatever is left after the fixed fields is used for the name.
            // This value is never negative because the check above returned when fixedFields
            // exceeded the budget. It can be zero, and then the name is simply left out.
            int nameBudget = ManufacturerDataMaxBytes - fixedFields;  // what's left
            var nameBytes = EncodeNameUtf8(name, nameBudget);     // [] if empty/missing

            var payload = new byte[fixedFields + nameBytes.Length];
            int w = 0;
            payload[w++] = AdvProtocolVersion;
            // This cast is lossless because the check above keeps codeBytes.Length at 19 or less.
            payload[w++] = (byte)codeBytes.Length;
            Buffer.BlockCopy(codeBytes, 0, payload, w, codeBytes.Length); w += codeBytes.Length;
            Buffer.BlockCopy(rgb, 0, payload, w, 3); w += 3;
            Buffer.BlockCopy(nameBytes, 0, payload, w, nameBytes.Length);

            // Byte order does not affect WriteBytes. The payload bytes go out exactly as laid out
            // above.
            var writer = new DataWriter { ByteOrder = ByteOrder.LittleEndian };
            writer.WriteBytes(payload);

            var mfg = new BluetoothLEManufacturerData(ManufacturerCompanyId, writer.DetachBuffer());

            lock (_staticLock) {
                var pub = advPublisher;
                bool running = pub != null && (
                    pub.Status == BluetoothLEAdvertisementPublisherStatus.Started ||
                    pub.Status == BluetoothLEAdvertisementPublisherStatus.Waiting);

                // Fast-path: if nothing changed since last start, the current
                // advPublisher is still accurate — don't churn (stop→start)
                // the publisher on every SetLastData call.
                if (running && advPayload != null &&
                    advPayload.AsSpan().SequenceEqual(payload)) return;

                // The old publisher is stopped before it is replaced, so only one advert set is
                // active. If stopping fails, the failure is logged and the new publisher still
                // starts.
                if (running) {
                    try { pub.Stop(); } catch (Exception ex) {
                        Log("RefreshManufacturerAdvertisement: stopping previous publisher EX: " + ex.Message);
                    }
                }

                var freshPub = new BluetoothLEAdvertisementPublisher();
                freshPub.StatusChanged += (s, a) => {
                    Log($"[adv] StatusChanged -> {a.Status} err={a.Error}");
                };
                freshPub.Advertisement.ManufacturerData.Add(mfg);
                // The new publisher and its payload are recorded before Start, so a later refresh
                // compares against what was actually requested.
                advPublisher = freshPub;
                advPayload = payload;
                freshPub.Start();
                Log($"RefreshManufacturerAdvertisement: start requested, payload={payload.Length}B " +
                    $"(codeLen={codeBytes.Length}, rgb=[{rgb[0]},{rgb[1]},{rgb[2]}], nameLen={nameBytes.Length}), " +
                    $"status={freshPub.Status}");
            }
        } catch (Exception ex) {
            Log("RefreshManufacturerAdvertisement EX " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private static void StopManufacturerAdvertisement() {
        lock (_staticLock) {
            try {
                if (advPublisher != null &&
                    (advPublisher.Status == BluetoothLEAdvertisementPublisherStatus.Started ||
                     advPublisher.Status == BluetoothLEAdvertisementPublisherStatus.Waiting)) {
                    advPublisher.Stop();
                    // Clearing the payload means the next refresh cannot take the
                    // unchanged-payload fast path against an advert that is no longer on air.
                    advPayload = null;
                    Log("StopManufacturerAdvertisement: stopped");
                }
            } catch (Exception ex) { Log("StopManufacturerAdvertisement EX: " + ex.Message); }
        }
    }

    // ----------------------------------------------------------------
    // Shared buffer helpers for the GATT characteristic payload.
    // ----------------------------------------------------------------
    private static IBuffer GetStringBuffer(string value)
    {
        var writer = new DataWriter { ByteOrder = ByteOrder.LittleEndian };
        writer.WriteString(value);
        return writer.DetachBuffer();
    }

    private static void ParseAndStorePayload(string json) {
        string name = null, code = null, color = null;
        if (!string.IsNullOrEmpty(json)) {
            try {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (root.ValueKind == JsonValueKind.Object) {
                    if (root.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String)
                        name = n.GetString();
                    if (root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
                        code = c.GetString();
                    if (root.TryGetProperty("color", out var col) && col.ValueKind == JsonValueKind.String)
                        color = col.GetString();
                }
            } catch (Exception ex) { Log("ParseAndStorePayload EX: " + ex.Message); }
        }
        // All three fields are always overwritten, even when parsing fails or the value is not an
        // object. They then become null, which stops the manufacturer advert on the next refresh.
        lock (_staticLock) { lastName = name; lastCode = code; lastColor = color; }
    }

    // Truncation: if name won't fit, it's truncated at the last full text
    // element boundary so a scanner never gets a partial codepoint.
    private static byte[] EncodeNameUtf8(string name, int maxBytes) {
        // A zero or negative budget yields an empty name rather than a partial one.
        if (string.IsNullOrEmpty(name) || maxBytes <= 0) return Array.Empty<byte>();
        var bytes = Encoding.UTF8.GetBytes(name);
        if (bytes.Length <= maxBytes) return bytes;

        var sb = new StringBuilder();
        int used = 0;
        // The name is walked by text element, not by char. A base letter with a combining mark, or
        // a surrogate pair, is therefore kept or dropped as a whole. For example, with a 3-byte
        // budget, "ab" followed by "é" (3 UTF-8 bytes) gives just "ab".
        var enumerator = StringInfo.GetTextElementEnumerator(name);
        while (enumerator.MoveNext())
        {
            var element = (string)enumerator.Current;
            int elemBytes = Encoding.UTF8.GetByteCount(element);
            if (used + elemBytes > maxBytes)
                break;
            sb.Append(element);
            used += elemBytes;
        }
        return Encoding.UTF8.GetBytes(sb.ToString());
    }

    private static byte[] ParseHexColor(string color) {
        // "090A0E" → {0x09, 0x0A, 0x0E}; malformed → all zero.
        if (string.IsNullOrEmpty(color)) return new byte[3];
        string trimmed = color.TrimStart('#');
        // TrimStart removes every leading '#'. Any length other than six, such as the short form
        // "FFF", becomes black.
        if (trimmed.Length != 6) return new byte[3];
        try {
            // Convert.ToByte rejects non-hex digits with an exception, which the catch below maps
            // to black.
            byte r = Convert.ToByte(trimmed.Substring(0, 2), 16);
            byte g = Convert.ToByte(trimmed.Substring(2, 2), 16);
            byte b = Convert.ToByte(trimmed.Substring(4, 2), 16);
            return new byte[] { r, g, b };
        } catch { return new byte[3]; }
    }
}
