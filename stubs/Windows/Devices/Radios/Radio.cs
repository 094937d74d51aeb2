/*
 * Stand-in for Windows.Devices.Radios.Radio: the simulated Bluetooth radio as its adapter gives it.
 */
namespace Windows.Devices.Radios;

public enum RadioState
{
    On,
}

public enum RadioKind
{
    Bluetooth,
}

public sealed class Radio
{
    internal Radio() { }

    public string Name => "Bluetooth";

    public RadioState State => RadioState.On;

    public RadioKind Kind => RadioKind.Bluetooth;
}
