/*
 * The machine's audio endpoints through Core Audio (NAudio.CoreAudioApi): the volume and mute of
 * the default speakers, the default endpoint, the capture levels. The manager is made and called
 * on the audio thread only (SharedResources.GetAudioThread). Core Audio reports volume and default
 * changes on threads of its own, at times from inside a call on the audio thread, so the reports
 * are queued to the audio thread, never waited for, and Changed is raised there.
 */
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace Xilium.CefGlue.BrowserProcess.Bridges;

/// <summary>The default speakers' volume (0 to 1) and mute, and their Core Audio endpoint id.</summary>
public sealed record VolumeInfo(double Level, bool IsMuted, string? DefaultDeviceId);

public sealed class AudioEndpointManager : IMMNotificationClient
{
    private static readonly Role[] Roles = [Role.Console, Role.Multimedia, Role.Communications];
    private readonly MMDeviceEnumerator enumerator;
    /// <summary>The default speakers whose volume notifications are followed.</summary>
    private MMDevice? watched;

    /// <summary>Raised on the audio thread when the default speakers, their volume or mute change.</summary>
    public event Action<VolumeInfo>? Changed;

    internal AudioEndpointManager()
    {
        enumerator = new MMDeviceEnumerator();
        WatchDefaultSpeakers();
        enumerator.RegisterEndpointNotificationCallback(this);
    }

    public VolumeInfo GetVolume()
    {
        using var speakers = DefaultSpeakers();
        var volume = speakers.AudioEndpointVolume;
        return new VolumeInfo(volume.MasterVolumeLevelScalar, volume.Mute, speakers.ID);
    }

    public VolumeInfo SetVolume(double level, bool muted)
    {
        using (var speakers = DefaultSpeakers())
        {
            var volume = speakers.AudioEndpointVolume;
            volume.MasterVolumeLevelScalar = (float)Math.Clamp(level, 0, 1);
            volume.Mute = muted;
        }
        return GetVolume();
    }

    /// <summary>The Core Audio id of the default speakers (a part of their device interface id), or null without any.</summary>
    public string? GetDefaultDeviceId()
    {
        try
        {
            using var speakers = DefaultSpeakers();
            return speakers.ID;
        }
        catch (COMException)
        {
            return null;
        }
    }

    /// <summary>Makes the endpoint that the device interface id (or Core Audio id) names the default of its kind, for every role.</summary>
    public void SetDefaultEndpoint(string deviceId)
    {
        var endpoints = enumerator.EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active).ToList();
        try
        {
            var endpoint = endpoints.FirstOrDefault(d => deviceId.Contains(d.ID, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("No active audio endpoint has the id " + deviceId);
            var policyConfig = (IPolicyConfig)new PolicyConfigClient();
            foreach (var role in Roles)
                policyConfig.SetDefaultEndpoint(endpoint.ID, role);
        }
        finally
        {
            endpoints.ForEach(d => d.Dispose());
        }
    }

    /// <summary>Sets every active capture endpoint to full level; one that fails does not stop the others.</summary>
    public void SetAllCaptureDevicesVolumeToMax()
    {
        foreach (var mic in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        {
            using (mic)
            {
                try
                {
                    mic.AudioEndpointVolume.MasterVolumeLevelScalar = 1f;
                }
                catch (COMException)
                {
                }
            }
        }
    }

    private MMDevice DefaultSpeakers() => enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);

    private void WatchDefaultSpeakers()
    {
        if (watched != null)
        {
            watched.AudioEndpointVolume.OnVolumeNotification -= OnVolumeNotification;
            watched.Dispose();
            watched = null;
        }
        try
        {
            watched = DefaultSpeakers();
            watched.AudioEndpointVolume.OnVolumeNotification += OnVolumeNotification;
        }
        catch (COMException)
        {
            watched = null;
        }
    }

    private void RaiseChanged()
    {
        VolumeInfo info;
        try
        {
            info = GetVolume();
        }
        catch (COMException)
        {
            return;
        }
        Changed?.Invoke(info);
    }

    private static void Post(Action work) => Task.Run(() => StaThreadHelper.RunOnStaThread(work));

    private void OnVolumeNotification(AudioVolumeNotificationData data) => Post(RaiseChanged);

    void IMMNotificationClient.OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId)
    {
        if (flow == DataFlow.Render && role == Role.Console)
            Post(() =>
            {
                WatchDefaultSpeakers();
                RaiseChanged();
            });
    }

    void IMMNotificationClient.OnDeviceStateChanged(string deviceId, DeviceState newState) { }

    void IMMNotificationClient.OnDeviceAdded(string pwstrDeviceId) { }

    void IMMNotificationClient.OnDeviceRemoved(string deviceId) { }

    void IMMNotificationClient.OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
}
