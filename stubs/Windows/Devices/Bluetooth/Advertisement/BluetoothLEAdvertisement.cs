/*
 * Stand-in for Windows.Devices.Bluetooth.Advertisement: the publisher puts its advertisement on
 * the simulated radio (Windows.Simulation.BluetoothLERadio), the watcher receives the
 * advertisements on air (its own process's too) that pass its filter, a few times a second.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Simulation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.Advertisement;

public sealed class BluetoothLEManufacturerData
{
    public BluetoothLEManufacturerData(ushort companyId, IBuffer data)
    {
        CompanyId = companyId;
        Data = data;
    }

    public ushort CompanyId { get; }

    public IBuffer Data { get; }
}

public sealed class BluetoothLEAdvertisement
{
    public IList<Guid> ServiceUuids { get; } = new List<Guid>();

    public IList<BluetoothLEManufacturerData> ManufacturerData { get; } = new List<BluetoothLEManufacturerData>();
}

public sealed class BluetoothLEAdvertisementFilter
{
    public BluetoothLEAdvertisement Advertisement { get; set; } = new();
}

/// <summary>
/// Only Active is defined, and its value is 0; in Windows this enum also has Passive, which is 0,
/// and there Active is 1.
/// </summary>
public enum BluetoothLEScanningMode
{
    Active,
}

public sealed class BluetoothLEAdvertisementReceivedEventArgs
{
    internal BluetoothLEAdvertisementReceivedEventArgs(ulong address) => BluetoothAddress = address;

    public ulong BluetoothAddress { get; }
}

public sealed class BluetoothLEAdvertisementWatcher
{
    private Timer? scan;

    public BluetoothLEScanningMode ScanningMode { get; set; }

    public BluetoothLEAdvertisementFilter AdvertisementFilter { get; set; } = new();

    public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs>? Received;

    public void Start() => scan ??= new Timer(_ => Scan(), null, 0, 200);

    public void Stop()
    {
        scan?.Dispose();
        scan = null;
    }

    private void Scan()
    {
        var wanted = AdvertisementFilter.Advertisement;
        foreach (var (address, device) in BluetoothLERadio.Devices())
        {
            foreach (var record in device.Advertisements)
            {
                // Only the filter's service UUIDs are matched, and ScanningMode is ignored;
                // Windows also matches the filter's manufacturer data. Each advertisement on air
                // is reported again on every 200 ms scan.
                if (scan != null && wanted.ServiceUuids.All(record.ServiceUuids.Contains))
                    Received?.Invoke(this, new BluetoothLEAdvertisementReceivedEventArgs(address));
            }
        }
    }
}

public enum BluetoothLEAdvertisementPublisherStatus
{
    Created,
    Waiting,
    Started,
    Stopped,
}

public sealed class BluetoothLEAdvertisementPublisherStatusChangedEventArgs
{
    internal BluetoothLEAdvertisementPublisherStatusChangedEventArgs(BluetoothLEAdvertisementPublisherStatus status) => Status = status;

    public BluetoothLEAdvertisementPublisherStatus Status { get; }

    /// <summary>
    /// Always Success in this stub, while Windows reports the failure here when publishing is
    /// aborted.
    /// </summary>
    public BluetoothError Error => BluetoothError.Success;
}

public sealed class BluetoothLEAdvertisementPublisher
{
    public BluetoothLEAdvertisement Advertisement { get; } = new();

    public BluetoothLEAdvertisementPublisherStatus Status { get; private set; } = BluetoothLEAdvertisementPublisherStatus.Created;

    public event TypedEventHandler<BluetoothLEAdvertisementPublisher, BluetoothLEAdvertisementPublisherStatusChangedEventArgs>? StatusChanged;

    public void Start()
    {
        BluetoothLERadio.SetAdvertisement(this, new LEAdvertisementRecord
        {
            ServiceUuids = Advertisement.ServiceUuids.ToList(),
            ManufacturerData = Advertisement.ManufacturerData.Select(m => new LEManufacturerRecord(m.CompanyId, m.Data.ToArray())).ToList(),
        });
        // Status goes straight from Start to Started here, where Windows passes through Waiting
        // first.
        SetStatus(BluetoothLEAdvertisementPublisherStatus.Started);
    }

    public void Stop()
    {
        BluetoothLERadio.SetAdvertisement(this, null);
        SetStatus(BluetoothLEAdvertisementPublisherStatus.Stopped);
    }

    private void SetStatus(BluetoothLEAdvertisementPublisherStatus status)
    {
        Status = status;
        StatusChanged?.Invoke(this, new BluetoothLEAdvertisementPublisherStatusChangedEventArgs(status));
    }
}
