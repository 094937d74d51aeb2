/*
 * Stand-in for NAudio.CoreAudioApi's AudioEndpointVolume: the master volume (0 to 1) and mute of
 * one simulated endpoint, read from and written to the simulated media devices' file
 * (Windows.Simulation.SimulatedMediaDevices), the one place every process of a run sees them.
 * OnVolumeNotification is raised when either changes there, by any process.
 */
using System.Runtime.InteropServices;
using Windows.Simulation;

namespace NAudio.CoreAudioApi;

public delegate void AudioEndpointVolumeNotificationDelegate(AudioVolumeNotificationData data);

/// <summary>
/// NAudio's notification data carries the new master volume, mute state and channel volumes. This
/// stub's has no members, so a handler must read MasterVolumeLevelScalar and Mute itself.
/// </summary>
public class AudioVolumeNotificationData
{
    internal AudioVolumeNotificationData() { }
}

public class AudioEndpointVolume : IDisposable
{
    private readonly string endpointId;
    private readonly object gate = new();
    private AudioEndpointVolumeNotificationDelegate? notification;
    private (double Volume, bool Muted)? last;

    internal AudioEndpointVolume(string endpointId) => this.endpointId = endpointId;

    public float MasterVolumeLevelScalar
    {
        get => (float)Endpoint().Volume;
        set
        {
            if (!(value >= 0 && value <= 1))
                throw new ArgumentException("Value does not fall within the expected range.");
            Update(d => d with { Volume = value });
        }
    }

    public bool Mute
    {
        get => Endpoint().Muted;
        set => Update(d => d with { Muted = value });
    }

    public event AudioEndpointVolumeNotificationDelegate OnVolumeNotification
    {
        add
        {
            lock (gate)
            {
                if (notification == null)
                {
                    last = State();
                    SimulatedMediaDevices.Changed += Poll;
                }
                notification += value;
            }
        }
        remove
        {
            lock (gate)
            {
                notification -= value;
                if (notification == null)
                    SimulatedMediaDevices.Changed -= Poll;
            }
        }
    }

    private (double, bool)? State()
        => SimulatedMediaDevices.Load().FirstOrDefault(d => d.EndpointId == endpointId) is { } d ? (d.Volume, d.Muted) : null;

    private SimulatedMediaDevice Endpoint()
        => SimulatedMediaDevices.Load().FirstOrDefault(d => d.EndpointId == endpointId) ?? throw Invalidated();

    private void Update(Func<SimulatedMediaDevice, SimulatedMediaDevice> change)
        => SimulatedMediaDevices.Update(devices => devices.Any(d => d.EndpointId == endpointId)
            ? devices.Select(d => d.EndpointId == endpointId ? change(d) : d).ToList()
            : throw Invalidated());

    // AUDCLNT_E_DEVICE_INVALIDATED: the endpoint is gone.
    private static COMException Invalidated() => new("The audio endpoint device has been unplugged.", unchecked((int)0x88890004));

    private void Poll()
    {
        AudioEndpointVolumeNotificationDelegate? handlers;
        lock (gate)
        {
            if (State() is not { } state || state == last)
                return;
            last = state;
            handlers = notification;
        }
        handlers?.Invoke(new AudioVolumeNotificationData());
    }

    public void Dispose()
    {
        lock (gate)
        {
            notification = null;
            SimulatedMediaDevices.Changed -= Poll;
        }
    }
}
