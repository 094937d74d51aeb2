/*
 * Stand-in for Windows.Devices.Radios.Radio: the simulated Bluetooth radio as its adapter gives it.
 */
namespace Windows.Devices.Radios;

public enum RadioState
{
    Unknown,
    On,
    Off,
    Disabled,
}

public enum RadioKind
{
    Other,
    WiFi,
    MobileBroadband,
    Bluetooth,
    FM,
}

public sealed class Radio
{
    internal Radio() { }

    public string Name => "Bluetooth";

    public RadioState State => RadioState.On;

    public RadioKind Kind => RadioKind.Bluetooth;
}
