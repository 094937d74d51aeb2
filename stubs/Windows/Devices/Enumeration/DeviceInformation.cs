/*
 * Stand-in for Windows.Devices.Enumeration: DeviceInformation lists and watches the devices that a
 * selector names. The media selectors (Windows.Media.Devices.MediaDevice) and device classes list
 * the simulated media devices (Windows.Simulation.SimulatedMediaDevices), BluetoothDevice's selector
 * the paired devices of the simulated radio; a watcher raises Added for
 * each device, then EnumerationCompleted, then Added and Removed as the list changes.
 */
using Windows.Foundation;
using Windows.Simulation;

namespace Windows.Devices.Enumeration;

public enum DeviceClass
{
    AudioCapture,
    AudioRender,
    VideoCapture,
}

public sealed class DeviceInformation
{
    internal DeviceInformation(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; }
    public string Name { get; }

    public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter)
        => AsyncInfo.Run(() => Task.FromResult(new DeviceInformationCollection(List(aqsFilter))));

    public static DeviceWatcher CreateWatcher(DeviceClass deviceClass) => new(Selector(deviceClass));

    /// <summary>
    /// Any device class other than the two audio ones is watched as video capture, though the
    /// Windows enumeration also has other classes such as All.
    /// </summary>
    private static string Selector(DeviceClass deviceClass) => deviceClass switch
    {
        DeviceClass.AudioCapture => Media.Devices.MediaDevice.AudioCaptureSelector,
        DeviceClass.AudioRender => Media.Devices.MediaDevice.AudioRenderSelector,
        _ => Media.Devices.MediaDevice.VideoCaptureSelector,
    };

    /// <summary>The devices a selector names now.</summary>
    internal static List<DeviceInformation> List(string selector)
    {
        if (selector == Bluetooth.BluetoothDevice.PairedSelector)
            return BluetoothRadio.PairedDevices().Select(d => new DeviceInformation(Bluetooth.BluetoothDevice.IdOf(d.Address), d.Name)).ToList();
        // Any selector other than the paired Bluetooth one and the two audio ones lists the video
        // capture devices; Windows evaluates the filter's query instead.
        var kind = selector switch
        {
            Media.Devices.MediaDevice.AudioCaptureSelector => MediaDeviceKind.AudioCapture,
            Media.Devices.MediaDevice.AudioRenderSelector => MediaDeviceKind.AudioRender,
            _ => MediaDeviceKind.VideoCapture,
        };
        return SimulatedMediaDevices.Load()
            .Where(d => d.Kind == kind)
            .Select(d => new DeviceInformation(d.Id, d.Name))
            .ToList();
    }
}

public sealed class DeviceInformationCollection(IReadOnlyList<DeviceInformation> devices) : IEnumerable<DeviceInformation>
{
    public IEnumerator<DeviceInformation> GetEnumerator() => devices.GetEnumerator();
    global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class DeviceInformationUpdate
{
    internal DeviceInformationUpdate() { }
}

public sealed class DeviceWatcher
{
    private readonly string selector;
    private readonly object gate = new();
    private Dictionary<string, DeviceInformation> known = new();

    internal DeviceWatcher(string selector) => this.selector = selector;

    private bool started, enumerated;

    public event TypedEventHandler<DeviceWatcher, DeviceInformation>? Added;
    public event TypedEventHandler<DeviceWatcher, DeviceInformationUpdate>? Removed;
    public event TypedEventHandler<DeviceWatcher, object>? EnumerationCompleted;

    public void Start()
    {
        lock (gate)
        {
            if (started)
                throw new InvalidOperationException("The watcher is already started.");
            started = true;
        }
        SimulatedMediaDevices.Changed += Refresh;
        Task.Run(() =>
        {
            lock (gate)
            {
                known = List(out var devices);
                foreach (var device in devices)
                    Added?.Invoke(this, device);
                enumerated = true;
            }
            EnumerationCompleted?.Invoke(this, null!);
        });
    }

    public void Stop()
    {
        SimulatedMediaDevices.Changed -= Refresh;
        lock (gate)
            started = enumerated = false;
    }

    private Dictionary<string, DeviceInformation> List(out List<DeviceInformation> devices)
    {
        devices = DeviceInformation.List(selector);
        return devices.ToDictionary(d => d.Id);
    }

    private void Refresh()
    {
        lock (gate)
        {
            if (!enumerated)
                return;
            var now = List(out var devices);
            foreach (var device in devices.Where(d => !known.ContainsKey(d.Id)))
                Added?.Invoke(this, device);
            foreach (var id in known.Keys.Where(id => !now.ContainsKey(id)))
                Removed?.Invoke(this, new DeviceInformationUpdate());
            known = now;
        }
    }
}
