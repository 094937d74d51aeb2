/*
 * Stand-in for NAudio.CoreAudioApi's device enumerator and endpoints: each endpoint is one of the
 * simulated media devices (Windows.Simulation.SimulatedMediaDevices); capture devices are
 * DataFlow.Capture, render devices DataFlow.Render.
 */
using Windows.Simulation;

namespace NAudio.CoreAudioApi;

public enum DataFlow
{
    Render,
    Capture,
    All,
}

public enum Role
{
    Console,
    Multimedia,
    Communications,
}

public enum DeviceState
{
    Active = 1,
}

public class MMDevice : IDisposable
{
    internal MMDevice(SimulatedMediaDevice device) => Device = device;

    internal SimulatedMediaDevice Device { get; }

    public string ID => Device.EndpointId;

    public DataFlow DataFlow => Device.Kind == MediaDeviceKind.AudioRender ? DataFlow.Render : DataFlow.Capture;

    private AudioEndpointVolume? volume;

    public AudioEndpointVolume AudioEndpointVolume => volume ??= new AudioEndpointVolume(ID);

    public void Dispose() => volume?.Dispose();
}

public class MMDeviceEnumerator : IDisposable
{
    /// <summary>
    /// The role is ignored here, while Windows keeps a separate default for each role.
    /// </summary>
    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        => Endpoints(dataFlow).FirstOrDefault(d => d.Device.IsDefault)
           ?? throw new System.Runtime.InteropServices.COMException("Element not found.", unchecked((int)0x80070490));

    /// <summary>Every endpoint of the flow; a simulated endpoint is always active.</summary>
    public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask) => Endpoints(dataFlow);

    private static List<MMDevice> Endpoints(DataFlow dataFlow)
        => SimulatedMediaDevices.Load()
            .Where(d => d.Kind switch
            {
                MediaDeviceKind.AudioCapture => dataFlow != DataFlow.Render,
                MediaDeviceKind.AudioRender => dataFlow != DataFlow.Capture,
                _ => false,
            })
            .Select(d => new MMDevice(d))
            .ToList();

    private readonly EndpointNotifications notifications = new();

    /// <summary>
    /// Unlike NAudio, there is no UnregisterEndpointNotificationCallback here, so a registered
    /// client is never removed.
    /// </summary>
    public int RegisterEndpointNotificationCallback(Interfaces.IMMNotificationClient client) => notifications.Register(client);

    public void Dispose() { }
}
