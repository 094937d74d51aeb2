/*
 * The simulated Bluetooth radio of this machine (stand-in state, not a Windows API), shared by every
 * process of a run and by other program instances: it keeps its state in a folder,
 * $BRARONO_BT_STATE, default $TMPDIR/brarono-bt. Paired classic devices are the file "paired" there,
 * one device a line: "<address as 12 hex digits> <connected 0|1> <name>".
 */
using System.Globalization;

namespace Windows.Simulation;

public sealed record PairedBluetoothDevice(ulong Address, bool Connected, string Name);

public static class BluetoothRadio
{
    public static string StateFolder =>
        Environment.GetEnvironmentVariable("BRARONO_BT_STATE") is { Length: > 0 } path
            ? path
            : Path.Combine(Path.GetTempPath(), "brarono-bt");

    private static string PairedPath => Path.Combine(StateFolder, "paired");

    public static List<PairedBluetoothDevice> PairedDevices()
    {
        if (!File.Exists(PairedPath))
            return [];
        var devices = new List<PairedBluetoothDevice>();
        foreach (var line in File.ReadAllLines(PairedPath))
        {
            var parts = line.Split(' ', 3);
            if (parts.Length == 3 && ulong.TryParse(parts[0], NumberStyles.HexNumber, null, out var address))
                devices.Add(new PairedBluetoothDevice(address, parts[1] == "1", parts[2]));
        }
        return devices;
    }
}
