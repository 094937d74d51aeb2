/*
 * Parses the subprocess command line into process-wide static settings that the rest of the helper
 * reads. Each argument is split at its first '=' into a switch and an optional value, and the
 * switch is matched without regard to case. Recognized switches overwrite their property, so a
 * repeated switch keeps its last value. Unknown switches, and known ones whose value fails its
 * check, are dropped unless they start with --lv-, in which case they land in CustomArgs. Nothing
 * is reset between calls, so a second Initialize only adds to or overwrites earlier results.
 */
namespace Xilium.CefGlue.BrowserProcess;

/// <summary>
/// Provides static configuration and initialization logic for subprocess execution parameters used by the
/// browser process.
/// </summary>
/// <remarks>This class encapsulates command-line argument parsing and exposes properties that describe the
/// current subprocess context, such as handles, process identifiers, debug mode, custom arguments, and initial startup
/// information. It is intended to be initialized once at the start of the subprocess using the <see
/// cref="Initialize(string[])"/> method, which parses and applies recognized arguments. Unrecognized arguments starting
/// with --lv- are stored in <see cref="CustomArgs"/>. All properties are globally accessible after
/// initialization and are intended to be used by other components within the subprocess.</remarks>
public static class SubprocessConfig
{
    /// <summary>
    /// Gets the handle to the main window of the process, if available.
    /// </summary>
    public static nint MainWindowHandle { get; private set; }

    /// <summary>
    /// Gets the identifier of the parent process associated with the current subprocess.
    /// </summary>
    public static int ParentProcessId { get; private set; }

    // Public configuration properties
    /// <summary>
    /// Gets the initial URL that is loaded when the application starts.
    /// </summary>
    /// <remarks>The value reflects the URL specified in the command line arguments.
    /// If no start URL is specified, the property returns an empty string.</remarks>
    public static string StartUrl { get; private set; } = "";
    
    /// <summary>
    /// Stays empty unless --appdata-path is given; SubprocessEntry skips its path and logging setup
    /// when it is empty.
    /// </summary>
    public static string AppDataPath { get; private set; } = "";

    /// <summary>
    /// Gets a value indicating whether the application is running in debug mode.
    /// </summary>
    public static bool DebugMode { get; private set; } = false;

    /// <summary>
    /// Gets a dictionary containing the custom command-line arguments.
    /// </summary>
    public static Dictionary<string, string> CustomArgs { get; } 
        = new(StringComparer.OrdinalIgnoreCase);
    
    /// <summary>
    /// Initializes the subprocess configuration using the specified command-line arguments.
    /// </summary>
    /// <remarks>Call this method once at the start of the application or subprocess to configure handle IDs,
    /// process IDs, URLs, debug mode, and custom arguments based on recognized command-line switches. After
    /// initialization, configuration values can be accessed through the class's properties. Unrecognized arguments
    /// starting with --lv- are stored in a custom arguments collection and can be accessed if needed.</remarks>
    /// <param name="args">An array of command-line arguments to parse for subprocess configuration. Supported switches include
    /// --starturl, --parent-hwnd, --mpid, --appdata-path, and --dbg. Unrecognized switches beginning with '--lv-' are
    /// stored as custom arguments.</param>
    public static void Initialize(string[] args)
    {
        foreach (var arg in args)
        {
            // Splitting at most once keeps any later '=' in the value: --lv-x=a=b gives key --lv-x
            // and value a=b. With no '=' the value is null.
            var parts = arg.Split('=', 2);
            var key = parts[0];
            var value = parts.Length > 1 ? parts[1] : null;

            switch (key.ToLowerInvariant())
            {
                // Only a decimal number passes TryParse, e.g. --parent-hwnd=1234 gives handle
                // 1234. A missing or non-numeric value falls through to default and is ignored
                // there, since it lacks the --lv- prefix. MainWindowHandle then keeps its prior
                // value, which is zero at start.
                case "--parent-hwnd" when value != null && long.TryParse(value, out var parentHwndLong):
                    MainWindowHandle = new IntPtr(parentHwndLong);
                    break;

                case "--starturl":
                    // A bare --starturl with no '=' clears the URL to empty rather than leaving an
                    // earlier value.
                    StartUrl = value ?? "";
                    break;
                
                case "--appdata-path":
                    AppDataPath = value ?? "";
                    break;

                // Same guard as the window handle: a bad or missing number is ignored and leaves
                // ParentProcessId at 0, which SubprocessEntry treats as no parent to monitor.
                case "--mpid" when value != null && int.TryParse(value, out var parentPid):
                    ParentProcessId = parentPid;
                    break;

                case "--dbg":
                    // Any value is ignored, so --dbg=false still turns debug mode on.
                    DebugMode = true;
                    break;

                default:
                    // Store custom arguments that start with --lv-
                    if (key.StartsWith("--lv-", StringComparison.OrdinalIgnoreCase))
                    {
                        // The dictionary ignores case, so --LV-A and --lv-a share one entry and
                        // the later one wins. A bare switch is stored with an empty value.
                        CustomArgs[key] = value ?? "";
                    }
                    break;
            }
        }
    }
}
