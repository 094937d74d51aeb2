/*
 * Stand-in for the WMI providers of root\cimv2 that the project queries, answered from this
 * machine, each with the properties the project reads: Win32_Processor and Win32_OperatingSystem
 * from /proc (cpuinfo, stat, meminfo); Win32_BIOS, Win32_BaseBoard and Win32_ComputerSystemProduct from
 * /sys/class/dmi/id, Win32_PhysicalMemory(Array) from the SMBIOS table in /sys/firmware/dmi, each
 * value null where the file is missing or unreadable; Win32_NetworkAdapter(Configuration) from the
 * network interfaces; Win32_PnPEntity lists the serial ports of
 * /sys/class/tty (class "Ports", the caption naming the port's device file, USB ports with their
 * VID_xxxx&PID_xxxx). Other namespaces (root\SecurityCenter2, root\Microsoft\Windows\Defender)
 * have no counterpart here.
 */
using System.Globalization;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management;

/// <summary>A class's properties and its instances, each instance's values in the order of the properties.</summary>
internal sealed record WmiClass(string[] Properties, Func<IEnumerable<object?[]>> Rows)
{
    public IEnumerable<Dictionary<string, object?>> Instances()
        => Rows().Select(row => Properties.Zip(row).ToDictionary(p => p.First, p => p.Second, StringComparer.OrdinalIgnoreCase));
}

internal static class WmiClasses
{
    private static readonly Dictionary<string, WmiClass> Classes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Win32_Processor"] = new(["Name", "Manufacturer", "ProcessorId", "UniqueId", "LoadPercentage"], Processors),
        ["Win32_OperatingSystem"] = new(["FreePhysicalMemory"], OperatingSystems),
        ["Win32_BIOS"] = new(["Manufacturer", "SerialNumber"], () => [[Dmi("bios_vendor"), Dmi("product_serial")]]),
        ["Win32_BaseBoard"] = new(["Manufacturer", "SerialNumber", "Model", "Name"], () => [[Dmi("board_vendor"), Dmi("board_serial"), null, null]]),
        ["Win32_ComputerSystemProduct"] = new(["UUID"], () => [[Dmi("product_uuid")?.ToUpperInvariant()]]),
        ["Win32_PhysicalMemoryArray"] = new(["MemoryDevices"],
            () => Smbios(16).Select(s => new object?[] { (uint)s.Word(0x0D) })),
        ["Win32_PhysicalMemory"] = new(["BankLabel", "Capacity", "Manufacturer", "SerialNumber", "SMBIOSMemoryType", "ConfiguredClockSpeed"], PhysicalMemory),
        ["Win32_NetworkAdapter"] = new(["NetConnectionID", "MACAddress"], () => Interfaces().Select(n => new object?[] { n.Nic.Name, n.Mac })),
        ["Win32_NetworkAdapterConfiguration"] = new(["Caption", "MACAddress", "IPEnabled", "IPAddress"],
            () => Interfaces().Select(n => new object?[] { $"[{n.Index:D8}] {n.Nic.Description}", n.Mac,
                n.Nic.OperationalStatus == OperationalStatus.Up && n.Addresses != null, n.Addresses })),
        ["Win32_PnPEntity"] = new(["DeviceID", "PNPClass", "Caption"], SerialPorts),
    };

    public static void CheckNamespace(string scope)
    {
        var path = Regex.Replace(scope.Trim(), @"^\\\\(\.|localhost)\\", "", RegexOptions.IgnoreCase);
        if (!path.Equals(@"root\cimv2", StringComparison.OrdinalIgnoreCase))
            throw new ManagementException(ManagementStatus.InvalidNamespace, "Invalid namespace");
    }

    public static WmiClass Find(string name)
        => Classes.TryGetValue(name, out var wmiClass) ? wmiClass : throw new ManagementException(ManagementStatus.InvalidClass, "Invalid class");

    private static string? Read(string path)
    {
        try
        {
            return File.ReadAllText(path).Trim() is { Length: > 0 } text ? text : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static string? Dmi(string name) => Read("/sys/class/dmi/id/" + name);

    /// <summary>"Key: value" lines (/proc/cpuinfo blocks, /proc/meminfo) as a dictionary.</summary>
    private static Dictionary<string, string> Fields(string text)
        => text.Split('\n').Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
            .GroupBy(p => p[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim());

    private static IEnumerable<object?[]> Processors()
    {
        var load = LoadPercentage();
        var cpus = (Read("/proc/cpuinfo") ?? "").Split("\n\n").Select(Fields).Where(f => f.ContainsKey("processor")).ToList();
        return cpus.GroupBy(c => c.GetValueOrDefault("physical id", "0")).Select(package =>
        {
            var first = package.First();
            return new object?[] { first.GetValueOrDefault("model name"), first.GetValueOrDefault("vendor_id"), null, null, load };
        });
    }

    private static readonly object LoadGate = new();
    private static (long Busy, long Total)? lastCpuTimes;

    /// <summary>The share of time the processors were busy since the previous query (or over the next 200 ms for the first).</summary>
    private static ushort? LoadPercentage()
    {
        static (long Busy, long Total)? Times()
        {
            var line = (Read("/proc/stat") ?? "").Split('\n')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (line.Length < 5 || line[0] != "cpu")
                return null;
            var ticks = line.Skip(1).Take(8).Select(long.Parse).ToArray();
            var total = ticks.Sum();
            return (total - ticks[3] - ticks[4], total);
        }

        lock (LoadGate)
        {
            var previous = lastCpuTimes;
            var now = Times();
            if (previous is null || now is null || now.Value.Total <= previous.Value.Total)
            {
                Thread.Sleep(200);
                previous = now;
                now = Times();
            }
            lastCpuTimes = now;
            if (previous is null || now is null || now.Value.Total <= previous.Value.Total)
                return null;
            return (ushort)Math.Round(100.0 * (now.Value.Busy - previous.Value.Busy) / (now.Value.Total - previous.Value.Total));
        }
    }

    private static IEnumerable<object?[]> OperatingSystems()
    {
        var memory = Fields(Read("/proc/meminfo") ?? "");
        ulong? kilobytes(string key) => ulong.TryParse(memory.GetValueOrDefault(key, "").Replace("kB", "").Trim(), out var kb) ? kb : null;
        return [[kilobytes("MemAvailable") ?? kilobytes("MemFree")]];
    }

    private sealed record SmbiosStructure(byte[] Data, string[] Strings)
    {
        public int Word(int offset) => offset + 1 < Data.Length ? BitConverter.ToUInt16(Data, offset) : 0;
        public string? String(int offset) => offset < Data.Length && Data[offset] is > 0 and var n && n <= Strings.Length ? Strings[n - 1].Trim() : null;
    }

    /// <summary>The SMBIOS structures of one type (16 memory array, 17 memory device), where the table is readable.</summary>
    private static IEnumerable<SmbiosStructure> Smbios(byte type)
    {
        byte[] table;
        try
        {
            table = File.ReadAllBytes("/sys/firmware/dmi/tables/DMI");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            yield break;
        }
        for (var at = 0; at + 4 <= table.Length && table[at] != 127;)
        {
            var length = table[at + 1];
            var end = at + length;
            while (end + 1 < table.Length && (table[end] != 0 || table[end + 1] != 0))
                end++;
            if (table[at] == type)
                yield return new(table[at..(at + length)], Encoding.ASCII.GetString(table, at + length, Math.Max(0, end - at - length)).Split('\0'));
            at = end + 2;
        }
    }

    private static IEnumerable<object?[]> PhysicalMemory()
    {
        foreach (var device in Smbios(17))
        {
            // Size: 0 is an empty slot, 0x7FFF points at the extended size (MB), bit 15 means KB.
            var size = device.Word(0x0C);
            if (size is 0 or 0xFFFF)
                continue;
            ulong bytes = size == 0x7FFF && device.Data.Length >= 0x20 ? (ulong)BitConverter.ToUInt32(device.Data, 0x1C) << 20
                : (size & 0x8000) != 0 ? (ulong)(size & 0x7FFF) << 10 : (ulong)size << 20;
            yield return [device.String(0x11), bytes, device.String(0x17), device.String(0x18),
                device.Data.Length > 0x12 ? (uint)device.Data[0x12] : null, (uint)device.Word(0x20)];
        }
    }

    private static IEnumerable<(NetworkInterface Nic, uint Index, string? Mac, string[]? Addresses)> Interfaces()
        => NetworkInterface.GetAllNetworkInterfaces().Select((nic, i) =>
        {
            var mac = nic.GetPhysicalAddress().GetAddressBytes();
            var addresses = nic.GetIPProperties().UnicastAddresses
                .Where(a => a.Address.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
                .Select(a => a.Address.ToString().Split('%')[0]).ToArray();
            return (nic, uint.TryParse(Read($"/sys/class/net/{nic.Name}/ifindex"), out var index) ? index : (uint)i + 1,
                mac.Any(b => b != 0) ? string.Join(":", mac.Select(b => b.ToString("X2"))) : null,
                addresses.Length > 0 ? addresses : null);
        });

    private static IEnumerable<object?[]> SerialPorts()
    {
        foreach (var tty in Directory.EnumerateDirectories("/sys/class/tty").Order())
        {
            var name = Path.GetFileName(tty);
            // A serial port has a device behind it; an 8250 line without a UART has type 0.
            if (!Directory.Exists(tty + "/device") || Read(tty + "/type") == "0")
                continue;
            string? usb = null;
            // The USB device a port hangs off is an ancestor of its tty in /sys/devices.
            for (var dir = new DirectoryInfo(tty).ResolveLinkTarget(true)?.FullName; dir != null && usb == null; dir = Path.GetDirectoryName(dir))
                if (File.Exists(dir + "/idVendor"))
                    usb = dir;
            var description = usb != null ? Read(usb + "/product") ?? "USB Serial Device" : "Communications Port";
            var id = usb != null ? $@"USB\VID_{Read(usb + "/idVendor")?.ToUpperInvariant()}&PID_{Read(usb + "/idProduct")?.ToUpperInvariant()}\{name}" : $@"TTY\{name}";
            yield return [id, "Ports", $"{description} (/dev/{name})"];
        }
    }
}
