/*
 * Simulated media devices of this machine (stand-in state, not a Windows API): the audio capture,
 * audio render and video capture endpoints that Windows.Devices.Enumeration, Windows.Media.Devices
 * and the Core Audio stand-in list. The list lives in a JSON file that every process of a run and
 * a test share: $BRARONO_MEDIA_DEVICES, default $TMPDIR/brarono-media-devices.json. Without the
 * file there is one default device of each kind. Changes to the file, by a process of the run or by
 * hand, raise Changed in every process that watches it.
 *
 * Each entry: {"EndpointId":"{0.0.1.00000000}.{guid}","Name":"...","Kind":"AudioCapture",
 * "IsDefault":true,"Volume":1.0,"Muted":false,"Sound":null,"Transcript":null}; Sound names a WAV
 * file a capture device plays, Transcript a text file of what it hears, one utterance a line.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Windows.Simulation;

public enum MediaDeviceKind
{
    AudioCapture,
    AudioRender,
    VideoCapture,
}

public sealed record SimulatedMediaDevice
{
    /// <summary>The Core Audio endpoint id ("legacy" id), a part of the WinRT device id.</summary>
    public string EndpointId { get; init; } = "";
    public string Name { get; init; } = "";
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public MediaDeviceKind Kind { get; init; }
    public bool IsDefault { get; init; }
    public double Volume { get; init; } = 1.0;
    public bool Muted { get; init; }
    public string? Sound { get; init; }
    public string? Transcript { get; init; }

    /// <summary>The WinRT device interface id, as DeviceInformation.Id gives it.</summary>
    [JsonIgnore]
    public string Id => Kind switch
    {
        MediaDeviceKind.AudioCapture => $@"\\?\SWD#MMDEVAPI#{EndpointId}#{{2eef81be-33fa-4800-9670-1cd474972c3f}}",
        MediaDeviceKind.AudioRender => $@"\\?\SWD#MMDEVAPI#{EndpointId}#{{e6327cad-dcec-4949-ae8a-991e976a79d2}}",
        _ => $@"\\?\SWD#SIMCAM#{EndpointId}#{{e5323777-f976-4f5b-9b55-b94699c46e44}}",
    };
}

public static class SimulatedMediaDevices
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private static readonly object Gate = new();
    private static Timer? watch;
    private static string? lastText;
    private static Action? changed;

    private static string StatePath =>
        Environment.GetEnvironmentVariable("BRARONO_MEDIA_DEVICES") is { Length: > 0 } path
            ? path
            : Path.Combine(Path.GetTempPath(), "brarono-media-devices.json");

    public static IReadOnlyList<SimulatedMediaDevice> Defaults { get; } =
    [
        new() { EndpointId = "{0.0.1.00000000}.{5a1c0001-0000-4000-8000-000000000001}", Name = "Simulated Microphone", Kind = MediaDeviceKind.AudioCapture, IsDefault = true },
        new() { EndpointId = "{0.0.0.00000000}.{5a1c0002-0000-4000-8000-000000000002}", Name = "Simulated Speakers", Kind = MediaDeviceKind.AudioRender, IsDefault = true },
        new() { EndpointId = "{0.0.2.00000000}.{5a1c0003-0000-4000-8000-000000000003}", Name = "Simulated Camera", Kind = MediaDeviceKind.VideoCapture, IsDefault = true },
    ];

    /// <summary>The devices as the file lists them now.</summary>
    public static List<SimulatedMediaDevice> Load()
    {
        lock (Gate)
            return Parse(ReadText());
    }

    /// <summary>Changes the list (read, change, write back) and raises Changed.</summary>
    public static void Update(Func<List<SimulatedMediaDevice>, List<SimulatedMediaDevice>> change)
    {
        lock (Gate)
        {
            var devices = change(Parse(ReadText()));
            var path = StatePath;
            var temp = path + "." + Environment.ProcessId + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(devices, Json));
            File.Move(temp, path, true);
        }
        Poll(null);
    }

    /// <summary>Raised, on a pool thread, when the list changed in any process.</summary>
    public static event Action Changed
    {
        add
        {
            lock (Gate)
            {
                changed += value;
                if (watch == null)
                {
                    lastText = ReadText();
                    watch = new Timer(Poll, null, 250, 250);
                }
            }
        }
        remove
        {
            lock (Gate)
                changed -= value;
        }
    }

    private static void Poll(object? state)
    {
        Action? handlers;
        lock (Gate)
        {
            if (watch == null)
                return;
            var text = ReadText();
            if (text == lastText)
                return;
            lastText = text;
            handlers = changed;
        }
        handlers?.Invoke();
    }

    private static string? ReadText()
    {
        try
        {
            return File.ReadAllText(StatePath);
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static List<SimulatedMediaDevice> Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return [.. Defaults];
        try
        {
            return JsonSerializer.Deserialize<List<SimulatedMediaDevice>>(text, Json) ?? [.. Defaults];
        }
        catch (JsonException)
        {
            return [.. Defaults];
        }
    }
}
