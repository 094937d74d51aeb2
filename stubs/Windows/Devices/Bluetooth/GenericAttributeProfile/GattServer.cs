/*
 * Stand-in for the server side of Windows.Devices.Bluetooth.GenericAttributeProfile: a GATT
 * service this machine serves on the simulated radio (Windows.Simulation.BluetoothLERadio). While
 * the provider advertises, its service is on air with an advertisement of its UUID, and a remote
 * read of a characteristic raises ReadRequested here; what the handler responds is the value read.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Simulation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

public enum GattProtectionLevel
{
    Plain,
}

public enum GattServiceProviderAdvertisementStatus
{
    Created,
    Stopped,
    Started,
    StartedWithoutAllAdvertisementData,
}

public sealed class GattLocalCharacteristicParameters
{
    public GattCharacteristicProperties CharacteristicProperties { get; set; }

    public GattProtectionLevel WriteProtectionLevel { get; set; }

    public string? UserDescription { get; set; }
}

public sealed class GattServiceProviderAdvertisingParameters
{
    public bool IsConnectable { get; set; }

    public bool IsDiscoverable { get; set; }
}

public sealed class GattServiceProviderResult
{
    internal GattServiceProviderResult(GattServiceProvider provider) => ServiceProvider = provider;

    /// <summary>
    /// Always Success in this stub; Windows reports errors here, such as a radio that is not
    /// available.
    /// </summary>
    public BluetoothError Error => BluetoothError.Success;

    public GattServiceProvider ServiceProvider { get; }
}

public sealed class GattLocalCharacteristicResult
{
    internal GattLocalCharacteristicResult(GattLocalCharacteristic characteristic) => Characteristic = characteristic;

    public BluetoothError Error => BluetoothError.Success;

    public GattLocalCharacteristic Characteristic { get; }
}

public sealed class GattServiceProviderAdvertisementStatusChangedEventArgs
{
    internal GattServiceProviderAdvertisementStatusChangedEventArgs() { }
}

public sealed class GattServiceProvider
{
    private GattServiceProvider(Guid serviceUuid) => Service = new GattLocalService(serviceUuid);

    public GattLocalService Service { get; }

    public GattServiceProviderAdvertisementStatus AdvertisementStatus { get; private set; } = GattServiceProviderAdvertisementStatus.Created;

    public event TypedEventHandler<GattServiceProvider, GattServiceProviderAdvertisementStatusChangedEventArgs>? AdvertisementStatusChanged;

    public static IAsyncOperation<GattServiceProviderResult> CreateAsync(Guid serviceUuid)
        => AsyncInfo.FromResult(new GattServiceProviderResult(new GattServiceProvider(serviceUuid)));

    /// <summary>
    /// The parameters are ignored, so the service is always on air and reachable. In Windows,
    /// IsConnectable and IsDiscoverable decide how it is advertised.
    /// </summary>
    public void StartAdvertising(GattServiceProviderAdvertisingParameters parameters)
    {
        BluetoothLERadio.SetService(this, Service);
        BluetoothLERadio.SetAdvertisement(this, new LEAdvertisementRecord { ServiceUuids = [Service.Uuid] });
        // Status goes straight to Started here, never to StartedWithoutAllAdvertisementData.
        SetStatus(GattServiceProviderAdvertisementStatus.Started);
    }

    public void StopAdvertising()
    {
        BluetoothLERadio.SetAdvertisement(this, null);
        BluetoothLERadio.SetService(this, null);
        SetStatus(GattServiceProviderAdvertisementStatus.Stopped);
    }

    private void SetStatus(GattServiceProviderAdvertisementStatus status)
    {
        AdvertisementStatus = status;
        // The event arguments carry neither Status nor Error here, unlike the Windows class, which
        // has both.
        AdvertisementStatusChanged?.Invoke(this, new GattServiceProviderAdvertisementStatusChangedEventArgs());
    }
}

public sealed class GattLocalService
{
    private readonly List<GattLocalCharacteristic> characteristics = [];

    internal GattLocalService(Guid uuid) => Uuid = uuid;

    public Guid Uuid { get; }

    public IReadOnlyList<GattLocalCharacteristic> Characteristics
    {
        get
        {
            lock (characteristics)
                return characteristics.ToList();
        }
    }

    public IAsyncOperation<GattLocalCharacteristicResult> CreateCharacteristicAsync(Guid characteristicUuid, GattLocalCharacteristicParameters parameters)
    {
        var characteristic = new GattLocalCharacteristic(characteristicUuid, parameters);
        lock (characteristics)
            characteristics.Add(characteristic);
        return AsyncInfo.FromResult(new GattLocalCharacteristicResult(characteristic));
    }
}

public sealed class GattLocalCharacteristic
{
    internal GattLocalCharacteristic(Guid uuid, GattLocalCharacteristicParameters parameters)
    {
        Uuid = uuid;
        CharacteristicProperties = parameters.CharacteristicProperties;
        UserDescription = parameters.UserDescription;
    }

    public Guid Uuid { get; }

    public GattCharacteristicProperties CharacteristicProperties { get; }

    public string? UserDescription { get; }

    public event TypedEventHandler<GattLocalCharacteristic, GattReadRequestedEventArgs>? ReadRequested;

    /// <summary>A remote read: the handlers' response, or a protocol error when none responds within 30 s.</summary>
    internal async Task<BluetoothLERadio.Response> OnRead(ulong client)
    {
        var args = new GattReadRequestedEventArgs(new GattSession(client));
        ReadRequested?.Invoke(this, args);
        args.HandlerReturned();
        var value = await Task.WhenAny(args.Completion, Task.Delay(30_000)) == args.Completion ? args.Completion.Result : null;
        return new BluetoothLERadio.Response(value == null ? GattCommunicationStatus.ProtocolError : GattCommunicationStatus.Success, value);
    }
}

public sealed class GattReadRequestedEventArgs
{
    private readonly TaskCompletionSource<byte[]?> completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int deferrals;
    private byte[]? response;

    internal GattReadRequestedEventArgs(GattSession session) => Session = session;

    public GattSession Session { get; }

    internal Task<byte[]?> Completion => completion.Task;

    public Deferral GetDeferral()
    {
        Interlocked.Increment(ref deferrals);
        return new Deferral(() =>
        {
            if (Interlocked.Decrement(ref deferrals) == 0)
                completion.TrySetResult(response);
        });
    }

    public IAsyncOperation<GattReadRequest> GetRequestAsync() => AsyncInfo.FromResult(new GattReadRequest(this));

    internal void Respond(byte[] value)
    {
        response = value;
        completion.TrySetResult(value);
    }

    internal void HandlerReturned()
    {
        if (Volatile.Read(ref deferrals) == 0)
            completion.TrySetResult(response);
    }
}

public sealed class GattReadRequest
{
    private readonly GattReadRequestedEventArgs request;

    internal GattReadRequest(GattReadRequestedEventArgs request) => this.request = request;

    public void RespondWithValue(IBuffer value) => request.Respond(value.ToArray());
}
