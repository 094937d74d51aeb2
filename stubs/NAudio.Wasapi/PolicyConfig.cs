/*
 * Stand-in for Windows' audio policy configuration object (the COM class CPolicyConfigClient with
 * its undocumented IPolicyConfig interface), which programs declare themselves through COM interop
 * beside Core Audio's interfaces to change the default audio endpoint. Here it makes a simulated
 * endpoint the default of its kind in the simulated media devices' file; that file keeps one default
 * a kind, so every role follows the last call.
 */
using System.Runtime.InteropServices;
using Windows.Simulation;

namespace NAudio.CoreAudioApi.Interfaces;

public interface IPolicyConfig
{
    void SetDefaultEndpoint(string deviceId, Role role);
}

public class PolicyConfigClient : IPolicyConfig
{
    public void SetDefaultEndpoint(string deviceId, Role role)
        => SimulatedMediaDevices.Update(devices =>
        {
            var endpoint = devices.FirstOrDefault(d => d.EndpointId == deviceId && d.Kind != MediaDeviceKind.VideoCapture)
                ?? throw new COMException("Element not found.", unchecked((int)0x80070490));
            return devices.Select(d => d.Kind == endpoint.Kind ? d with { IsDefault = d.EndpointId == deviceId } : d).ToList();
        });
}
