/*
 * Stand-in for Windows.Devices.Bluetooth.BluetoothAdapter and BluetoothLEDevice over the simulated
 * radio's LE side (Windows.Simulation.BluetoothLERadio): the adapter is this machine's, an LE
 * device is one on air, found by its address.
 */
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Radios;
using Windows.Foundation;
using Windows.Simulation;

namespace Windows.Devices.Bluetooth;

public enum BluetoothError
{
    Success,
}

public sealed class BluetoothDeviceId
{
    internal BluetoothDeviceId(string id) => Id = id;

    public string Id { get; }
}

public sealed class BluetoothAdapter
{
    private BluetoothAdapter() { }

    public ulong BluetoothAddress => BluetoothLERadio.LocalAddress;

    public bool IsLowEnergySupported => true;

    public bool IsPeripheralRoleSupported => true;

    public bool IsCentralRoleSupported => true;

    public static IAsyncOperation<BluetoothAdapter> GetDefaultAsync() => AsyncInfo.FromResult(new BluetoothAdapter());

    public IAsyncOperation<Radio> GetRadioAsync() => AsyncInfo.FromResult(new Radio());
}

public sealed class BluetoothLEDevice : IDisposable
{
    private BluetoothLEDevice(ulong address) => BluetoothAddress = address;

    internal ulong BluetoothAddress { get; }

    /// <summary>The device on air at this address, or null as the real API answers when none is in reach.</summary>
    public static IAsyncOperation<BluetoothLEDevice?> FromBluetoothAddressAsync(ulong bluetoothAddress)
        => AsyncInfo.FromResult(BluetoothLERadio.Find(bluetoothAddress) != null ? new BluetoothLEDevice(bluetoothAddress) : null);

    /// <summary>Connects and lists the device's services with this UUID.</summary>
    public IAsyncOperation<GattDeviceServicesResult> GetGattServicesForUuidAsync(Guid serviceUuid)
    {
        var device = BluetoothLERadio.Find(BluetoothAddress);
        var session = new GattSession(BluetoothAddress);
        return AsyncInfo.FromResult(new GattDeviceServicesResult(
            device?.Services.Where(s => s.Uuid == serviceUuid).Select(s => new GattDeviceService(this, session, s)).ToList() ?? []));
    }

    public void Dispose() { }
}
