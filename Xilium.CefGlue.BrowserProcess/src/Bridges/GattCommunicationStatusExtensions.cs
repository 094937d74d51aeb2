/*
 * Turns a GATT operation's status into a failure: anything but Success throws, with the status in
 * the message, so a rejected write reaches the page as an error.
 */
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Xilium.CefGlue.BrowserProcess.Bridges;

public static class GattCommunicationStatusExtensions
{
    public static void EnsureSuccess(this GattCommunicationStatus status)
    {
        if (status != GattCommunicationStatus.Success)
            throw new Exception($"Bluetooth communication failed: {status}");
    }
}
