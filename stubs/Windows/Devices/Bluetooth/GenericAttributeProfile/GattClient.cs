/*
 * Stand-in for the client side of Windows.Devices.Bluetooth.GenericAttributeProfile: a remote
 * device's services and characteristics on the simulated radio (Windows.Simulation.BluetoothLERadio),
 * read and written through it. The client characteristic configuration (CCCD) is kept per opened
 * characteristic; while it is Notify and ValueChanged has handlers, a change of the
 * served value raises ValueChanged.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Simulation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

[Flags]
public enum GattCharacteristicProperties : uint
{
    Read = 2,
    Write = 8,
    Notify = 16,
}

public enum GattCommunicationStatus
{
    Success,
    Unreachable,
    ProtocolError,
}

public enum GattSharingMode
{
    SharedReadAndWrite,
}

public enum GattOpenStatus
{
    Success,
    NotFound,
}

public enum GattClientCharacteristicConfigurationDescriptorValue
{
    None,
    Notify,
}

/// <summary>A connection between a central and a peripheral; DeviceId names the other end.</summary>
public sealed class GattSession : IDisposable
{
    internal GattSession(ulong address) => DeviceId = new BluetoothDeviceId(BluetoothLERadio.DeviceIdOf(address));

    public BluetoothDeviceId DeviceId { get; }

    /// <summary>
    /// Disposing releases nothing in this stub; in Windows it closes the session to the device.
    /// </summary>
    public void Dispose() { }
}

public sealed class GattDeviceServicesResult
{
    internal GattDeviceServicesResult(IReadOnlyList<GattDeviceService> services) => Services = services;

    public IReadOnlyList<GattDeviceService> Services { get; }
}

public sealed class GattCharacteristicsResult
{
    internal GattCharacteristicsResult(IReadOnlyList<GattCharacteristic> characteristics) => Characteristics = characteristics;

    public IReadOnlyList<GattCharacteristic> Characteristics { get; }
}

public sealed class GattReadResult
{
    internal GattReadResult(GattCommunicationStatus status, IBuffer? value)
    {
        Status = status;
        Value = value;
    }

    public GattCommunicationStatus Status { get; }

    /// <summary>The value read, null when the read failed.</summary>
    public IBuffer? Value { get; }
}

public sealed class GattReadClientCharacteristicConfigurationDescriptorResult
{
    internal GattReadClientCharacteristicConfigurationDescriptorResult(GattClientCharacteristicConfigurationDescriptorValue value)
        => ClientCharacteristicConfigurationDescriptor = value;

    public GattClientCharacteristicConfigurationDescriptorValue ClientCharacteristicConfigurationDescriptor { get; }
}

public sealed class GattValueChangedEventArgs
{
    internal GattValueChangedEventArgs(IBuffer value) => CharacteristicValue = value;

    public IBuffer CharacteristicValue { get; }
}

public sealed class GattDeviceService : IDisposable
{
    private readonly List<GattCharacteristic> characteristics;

    internal GattDeviceService(BluetoothLEDevice device, GattSession session, LEServiceRecord record)
    {
        Device = device;
        Session = session;
        Uuid = record.Uuid;
        characteristics = record.Characteristics.Select(c => new GattCharacteristic(this, c)).ToList();
    }

    public Guid Uuid { get; }

    public BluetoothLEDevice Device { get; }

    public GattSession Session { get; }

    /// <summary>Success while the device still serves this service.</summary>
    public IAsyncOperation<GattOpenStatus> OpenAsync(GattSharingMode sharingMode)
        => AsyncInfo.FromResult(BluetoothLERadio.Find(Device.BluetoothAddress)?.Services.Any(s => s.Uuid == Uuid) == true
            ? GattOpenStatus.Success
            : GattOpenStatus.NotFound);

    public IReadOnlyList<GattCharacteristic> GetAllCharacteristics() => characteristics;

    public IReadOnlyList<GattCharacteristic> GetCharacteristics(Guid characteristicUuid)
        => characteristics.Where(c => c.Uuid == characteristicUuid).ToList();

    public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid)
        => AsyncInfo.FromResult(new GattCharacteristicsResult(GetCharacteristics(characteristicUuid)));

    public void Dispose()
    {
        foreach (var characteristic in characteristics)
            characteristic.StopWatching();
    }
}

public sealed class GattCharacteristic
{
    private readonly GattDeviceService service;
    private readonly object gate = new();
    private GattClientCharacteristicConfigurationDescriptorValue configuration;
    private TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? valueChanged;
    private Timer? watch;
    private byte[]? lastValue;

    internal GattCharacteristic(GattDeviceService service, LECharacteristicRecord record)
    {
        this.service = service;
        Uuid = record.Uuid;
        CharacteristicProperties = record.Properties;
        UserDescription = record.Description;
    }

    public Guid Uuid { get; }

    public GattCharacteristicProperties CharacteristicProperties { get; }

    public string? UserDescription { get; }

    public IAsyncOperation<GattReadResult> ReadValueAsync()
        => AsyncInfo.Run(async () =>
        {
            var (status, value) = await BluetoothLERadio.Exchange(service.Device.BluetoothAddress, "read", service.Uuid, Uuid);
            return new GattReadResult(status, status == GattCommunicationStatus.Success ? (value ?? []).AsBuffer() : null);
        });

    public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value)
        => AsyncInfo.Run(async () => (await BluetoothLERadio.Exchange(service.Device.BluetoothAddress, "write", service.Uuid, Uuid, value.ToArray())).Status);

    /// <summary>
    /// Answers from the value kept on this object without reaching the device. Windows reads the
    /// descriptor from the device and returns a status with it, so there a read fails for a device
    /// out of reach.
    /// </summary>
    public IAsyncOperation<GattReadClientCharacteristicConfigurationDescriptorResult> ReadClientCharacteristicConfigurationDescriptorAsync()
        => AsyncInfo.FromResult(new GattReadClientCharacteristicConfigurationDescriptorResult(configuration));

    /// <summary>Refused with a protocol error for a characteristic that does not notify.</summary>
    public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue value)
    {
        if (BluetoothLERadio.Find(service.Device.BluetoothAddress) == null)
            return AsyncInfo.FromResult(GattCommunicationStatus.Unreachable);
        if (value != GattClientCharacteristicConfigurationDescriptorValue.None && !CharacteristicProperties.HasFlag(GattCharacteristicProperties.Notify))
            return AsyncInfo.FromResult(GattCommunicationStatus.ProtocolError);
        lock (gate)
        {
            configuration = value;
            UpdateWatch();
        }
        return AsyncInfo.FromResult(GattCommunicationStatus.Success);
    }

    public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged
    {
        add
        {
            lock (gate)
            {
                valueChanged += value;
                UpdateWatch();
            }
        }
        remove
        {
            lock (gate)
            {
                valueChanged -= value;
                UpdateWatch();
            }
        }
    }

    internal void StopWatching()
    {
        lock (gate)
        {
            valueChanged = null;
            UpdateWatch();
        }
    }

    private void UpdateWatch()
    {
        var wanted = valueChanged != null && configuration != GattClientCharacteristicConfigurationDescriptorValue.None;
        if (wanted && watch == null)
        {
            lastValue = ServedValue();
            // Notifications are imitated by polling the served value every 200 ms. Several changes
            // within one interval give a single event, and a value served again unchanged gives
            // none, whereas in Windows each notification the device sends raises ValueChanged.
            watch = new Timer(_ => Poll(), null, 200, 200);
        }
        else if (!wanted && watch != null)
        {
            watch.Dispose();
            watch = null;
        }
    }

    private byte[]? ServedValue()
        => BluetoothLERadio.Find(service.Device.BluetoothAddress)?.Services.FirstOrDefault(s => s.Uuid == service.Uuid)
            ?.Characteristics.FirstOrDefault(c => c.Uuid == Uuid)?.Value;

    private void Poll()
    {
        TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? handlers;
        byte[] value;
        lock (gate)
        {
            if (watch == null || ServedValue() is not { } served || lastValue != null && served.AsSpan().SequenceEqual(lastValue))
                return;
            lastValue = value = served;
            handlers = valueChanged;
        }
        handlers?.Invoke(this, new GattValueChangedEventArgs(value.AsBuffer()));
    }
}
