/*
 * Stand-in for Windows.Media.Devices.MediaDevice: the selectors of the three media device classes
 * that DeviceInformation answers from the simulated media devices (Windows.Simulation).
 */
namespace Windows.Media.Devices;

public static class MediaDevice
{
    internal const string AudioCaptureSelector = "System.Devices.InterfaceClassGuid:=\"{2EEF81BE-33FA-4800-9670-1CD474972C3F}\" AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True";
    internal const string AudioRenderSelector = "System.Devices.InterfaceClassGuid:=\"{E6327CAD-DCEC-4949-AE8A-991E976A79D2}\" AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True";
    internal const string VideoCaptureSelector = "System.Devices.InterfaceClassGuid:=\"{E5323777-F976-4F5B-9B55-B94699C46E44}\" AND System.Devices.InterfaceEnabled:=System.StructuredQueryType.Boolean#True";

    public static string GetAudioCaptureSelector() => AudioCaptureSelector;

    public static string GetAudioRenderSelector() => AudioRenderSelector;
}
