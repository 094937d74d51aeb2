/*
 * Stand-in for Microsoft.Win32.SystemEvents: DisplaySettingsChanged. Display settings here change
 * through the user32 stand-in, which keeps them in its state file ($BRARONO_DISPLAY_STATE, default
 * $TMPDIR/brarono-display) for every process of a run; while the event has handlers, the file is
 * read every 250 ms and a change of its content raises the event, whichever process made it.
 */
namespace Microsoft.Win32;

public static class SystemEvents
{
    private static readonly object Gate = new();
    private static EventHandler? displaySettingsChanged;
    private static Timer? watch;
    private static string? lastState;

    public static event EventHandler DisplaySettingsChanged
    {
        add
        {
            lock (Gate)
            {
                displaySettingsChanged += value;
                if (watch == null)
                {
                    lastState = ReadState();
                    watch = new Timer(_ => Poll(), null, 250, 250);
                }
            }
        }
        remove
        {
            lock (Gate)
            {
                displaySettingsChanged -= value;
                if (displaySettingsChanged == null)
                {
                    watch?.Dispose();
                    watch = null;
                }
            }
        }
    }

    private static string StatePath()
    {
        var path = Environment.GetEnvironmentVariable("BRARONO_DISPLAY_STATE");
        return string.IsNullOrEmpty(path) ? Path.Combine(Path.GetTempPath(), "brarono-display") : path;
    }

    private static string ReadState()
    {
        try
        {
            return File.ReadAllText(StatePath());
        }
        catch (IOException)
        {
            return "";
        }
    }

    private static void Poll()
    {
        EventHandler? handlers;
        lock (Gate)
        {
            var state = ReadState();
            if (state == lastState)
                return;
            lastState = state;
            handlers = displaySettingsChanged;
        }
        handlers?.Invoke(null, EventArgs.Empty);
    }
}
