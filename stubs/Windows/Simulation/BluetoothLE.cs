/*
 * The Bluetooth LE side of the simulated radio (stand-in state, not a Windows API). Every device
 * on air is a file in the radio's state folder, le/<address as 12 hex digits>.json:
 *
 *   {"Pid":0,"Port":0,
 *    "Advertisements":[{"ServiceUuids":["<uuid>"],"ManufacturerData":[{"CompanyId":65535,"Data":"<base64>"}]}],
 *    "Services":[{"Uuid":"<uuid>","Characteristics":[{"Uuid":"<uuid>","Properties":"Read, Write, Notify",
 *                 "Description":"...","Value":"<base64>"}]}]}
 *
 * A process that publishes or serves (this machine's adapter, address 0xC00000000000 + its pid) writes
 * its own file with its Pid and the loopback Port where it answers read and write requests; the
 * file goes when the process ends, and a file whose process is gone is ignored. A file with Pid 0
 * is a peripheral made by hand: its values are read from and written to the file. A served
 * characteristic is read through its ReadRequested handler; writes to it are refused (no write
 * handler is stood in). A subscribed client is notified whenever a characteristic's Value in the
 * file changes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Windows.Devices.Bluetooth.GenericAttributeProfile;

namespace Windows.Simulation;

internal sealed class LEDeviceRecord
{
    public int Pid { get; set; }
    public int Port { get; set; }
    public List<LEAdvertisementRecord> Advertisements { get; set; } = [];
    public List<LEServiceRecord> Services { get; set; } = [];
}

internal sealed class LEAdvertisementRecord
{
    public List<Guid> ServiceUuids { get; set; } = [];
    public List<LEManufacturerRecord> ManufacturerData { get; set; } = [];
}

internal sealed record LEManufacturerRecord(ushort CompanyId, byte[] Data);

internal sealed class LEServiceRecord
{
    public Guid Uuid { get; set; }
    public List<LECharacteristicRecord> Characteristics { get; set; } = [];
}

internal sealed class LECharacteristicRecord
{
    public Guid Uuid { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public GattCharacteristicProperties Properties { get; set; }
    public string? Description { get; set; }
    public byte[]? Value { get; set; }
}

internal static class BluetoothLERadio
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static readonly object Gate = new();
    private static readonly LEDeviceRecord local = new() { Pid = Environment.ProcessId };
    private static readonly Dictionary<object, LEAdvertisementRecord> localAdvertisements = new();
    private static readonly Dictionary<object, (LEServiceRecord Record, GattLocalService Service)> localServices = new();
    private static TcpListener? listener;
    private static bool exitHooked;

    /// <summary>This machine's adapter address: one per process, so two program instances are two devices.</summary>
    public static ulong LocalAddress { get; } = 0xC00000000000UL + (ulong)Environment.ProcessId;

    private static string Folder => Path.Combine(BluetoothRadio.StateFolder, "le");

    private static string PathOf(ulong address) => Path.Combine(Folder, $"{address:x12}.json");

    public static string DeviceIdOf(ulong address) => $"BluetoothLE#BluetoothLE{LocalAddress:x12}-{address:x12}";

    /// <summary>The device at this address while it is on air, else null.</summary>
    public static LEDeviceRecord? Find(ulong address) => Read(PathOf(address));

    /// <summary>Every device on air, by address.</summary>
    public static List<(ulong Address, LEDeviceRecord Device)> Devices()
    {
        var devices = new List<(ulong, LEDeviceRecord)>();
        if (!Directory.Exists(Folder))
            return devices;
        foreach (var path in Directory.GetFiles(Folder, "*.json"))
        {
            if (ulong.TryParse(Path.GetFileNameWithoutExtension(path), global::System.Globalization.NumberStyles.HexNumber, null, out var address)
                && Read(path) is { } device)
                devices.Add((address, device));
        }
        return devices;
    }

    private static LEDeviceRecord? Read(string path)
    {
        try
        {
            var device = JsonSerializer.Deserialize<LEDeviceRecord>(File.ReadAllText(path), Json);
            return device != null && (device.Pid == 0 || IsAlive(device.Pid)) ? device : null;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static bool IsAlive(int pid)
    {
        try
        {
            return !Process.GetProcessById(pid).HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static void Write(string path, LEDeviceRecord device)
    {
        Directory.CreateDirectory(Folder);
        var temp = path + "." + Environment.ProcessId + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(device, Json));
        File.Move(temp, path, true);
    }

    // ---- this machine as a peripheral -------------------------------------------------------

    /// <summary>Puts an advertisement of this machine on air (or takes it off with null).</summary>
    internal static void SetAdvertisement(object owner, LEAdvertisementRecord? advertisement)
    {
        lock (Gate)
        {
            if (advertisement == null)
                localAdvertisements.Remove(owner);
            else
                localAdvertisements[owner] = advertisement;
            PublishLocal();
        }
    }

    /// <summary>Publishes a local GATT service (or withdraws it with null); its reads and writes come to this process.</summary>
    internal static void SetService(object owner, GattLocalService? service)
    {
        lock (Gate)
        {
            if (service == null)
                localServices.Remove(owner);
            else
                localServices[owner] = (new LEServiceRecord
                {
                    Uuid = service.Uuid,
                    Characteristics = service.Characteristics.Select(c => new LECharacteristicRecord
                    {
                        Uuid = c.Uuid,
                        Properties = c.CharacteristicProperties,
                        Description = c.UserDescription,
                    }).ToList(),
                }, service);
            Listen();
            PublishLocal();
        }
    }

    private static void PublishLocal()
    {
        if (!exitHooked)
        {
            exitHooked = true;
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                try { File.Delete(PathOf(LocalAddress)); } catch (IOException) { }
            };
        }
        local.Advertisements = localAdvertisements.Values.ToList();
        local.Services = localServices.Values.Select(s => s.Record).ToList();
        var path = PathOf(LocalAddress);
        if (local.Advertisements.Count == 0 && local.Services.Count == 0)
            File.Delete(path);
        else
            Write(path, local);
    }

    private static void Listen()
    {
        if (listener != null)
            return;
        listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        local.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => Serve(client));
            }
        });
    }

    private sealed record Request(string Op, ulong Client, Guid Service, Guid Characteristic);

    internal sealed record Response(GattCommunicationStatus Status, byte[]? Value);

    private static async Task Serve(TcpClient client)
    {
        using (client)
        {
            var stream = client.GetStream();
            using var reader = new StreamReader(stream);
            using var writer = new StreamWriter(stream) { AutoFlush = true };
            var request = JsonSerializer.Deserialize<Request>(await reader.ReadLineAsync() ?? "null");
            if (request == null)
                return;
            GattLocalCharacteristic? characteristic;
            lock (Gate)
                characteristic = localServices.Values.Where(s => s.Record.Uuid == request.Service)
                    .SelectMany(s => s.Service.Characteristics).FirstOrDefault(c => c.Uuid == request.Characteristic);
            var response = characteristic == null ? new Response(GattCommunicationStatus.Unreachable, null)
                : request.Op == "read" && characteristic.CharacteristicProperties.HasFlag(GattCharacteristicProperties.Read)
                    ? await characteristic.OnRead(request.Client)
                    : new Response(GattCommunicationStatus.ProtocolError, null);
            await writer.WriteLineAsync(JsonSerializer.Serialize(response));
        }
    }

    // ---- this machine as a central ----------------------------------------------------------

    /// <summary>Reads or writes ("read"/"write") a characteristic of the device at this address.</summary>
    internal static async Task<(GattCommunicationStatus Status, byte[]? Value)> Exchange(ulong address, string op, Guid service, Guid characteristic, byte[]? value = null)
    {
        var device = Find(address);
        var record = device?.Services.FirstOrDefault(s => s.Uuid == service)?.Characteristics.FirstOrDefault(c => c.Uuid == characteristic);
        if (device == null || record == null)
            return (GattCommunicationStatus.Unreachable, null);
        if (device.Pid != 0)
            return await Remote(device.Port, new Request(op, LocalAddress, service, characteristic));

        if (op == "read")
            return record.Properties.HasFlag(GattCharacteristicProperties.Read)
                ? (GattCommunicationStatus.Success, record.Value ?? [])
                : (GattCommunicationStatus.ProtocolError, null);
        if (!record.Properties.HasFlag(GattCharacteristicProperties.Write))
            return (GattCommunicationStatus.ProtocolError, null);
        lock (Gate)
        {
            // Read again under the lock: the file is the device, and this write changes its value.
            var current = Find(address);
            var target = current?.Services.FirstOrDefault(s => s.Uuid == service)?.Characteristics.FirstOrDefault(c => c.Uuid == characteristic);
            if (current == null || target == null)
                return (GattCommunicationStatus.Unreachable, null);
            target.Value = value;
            Write(PathOf(address), current);
        }
        return (GattCommunicationStatus.Success, null);
    }

    private static async Task<(GattCommunicationStatus, byte[]?)> Remote(int port, Request request)
    {
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, port);
            var stream = client.GetStream();
            using var reader = new StreamReader(stream);
            using var writer = new StreamWriter(stream) { AutoFlush = true };
            await writer.WriteLineAsync(JsonSerializer.Serialize(request));
            var response = JsonSerializer.Deserialize<Response>(await reader.ReadLineAsync() ?? "null");
            return response == null ? (GattCommunicationStatus.Unreachable, null) : (response.Status, response.Value);
        }
        catch (Exception e) when (e is SocketException or IOException)
        {
            return (GattCommunicationStatus.Unreachable, null);
        }
    }
}
