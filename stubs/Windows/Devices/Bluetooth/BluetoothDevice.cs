/*
 * Stand-in for Windows.Devices.Bluetooth.BluetoothDevice: the paired classic devices of the
 * simulated radio (Windows.Simulation.BluetoothRadio), listed through DeviceInformation with
 * GetDeviceSelector and opened by id.
 */
using Windows.Foundation;
using Windows.Simulation;

namespace Windows.Devices.Bluetooth;

public enum BluetoothConnectionStatus
{
    Disconnected,
    Connected,
}

public sealed class BluetoothDevice
{
    internal const string PairedSelector = "System.Devices.Aep.ProtocolId:=\"{e0cbf06c-cd8b-4647-bb8a-263b43f0f974}\" AND System.Devices.Aep.IsPaired:=System.StructuredQueryType.Boolean#True";

    private BluetoothDevice(PairedBluetoothDevice device) => Device = device;

    private PairedBluetoothDevice Device { get; }

    public string Name => Device.Name;

    public BluetoothConnectionStatus ConnectionStatus
        => BluetoothRadio.PairedDevices().FirstOrDefault(d => d.Address == Device.Address)?.Connected == true
            ? BluetoothConnectionStatus.Connected
            : BluetoothConnectionStatus.Disconnected;

    internal static string IdOf(ulong address) => $"Bluetooth#Bluetooth00:00:00:00:00:00-{string.Join(":", BitConverter.GetBytes(address).Take(6).Reverse().Select(b => b.ToString("x2")))}";

    public static string GetDeviceSelector() => PairedSelector;

    /// <summary>The paired device with this id, or null as the real API answers for an unknown one.</summary>
    public static IAsyncOperation<BluetoothDevice?> FromIdAsync(string deviceId)
        => AsyncInfo.FromResult(BluetoothRadio.PairedDevices().FirstOrDefault(d => IdOf(d.Address) == deviceId) is { } device ? new BluetoothDevice(device) : null);
}
