/*
 * Parses the command line, opens the microphone and dispatches to one action: version read,
 * upgrade, reboot, factory revert, full dump, generic read or write by resource id and offset, or
 * a named parameter looked up in VfctrlParams. Each action prints to stdout or stderr and returns
 * the process exit code: 0 for success, 1 for a device failure, 2 for bad arguments and 3 when no
 * device could be opened. Numbers are parsed with the invariant culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xilium.CefGlue.BrowserProcess.Bridges;

namespace BraroNo.MicCli;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Usage();
            // An empty command line counts as a usage error, and the device is not opened.
            return 2;
        }

        // using disposes the device handles on every return path, including the exception handler
        // below.
        using var mic = new MicWinUsbControl();
        if (!mic.TryOpen(out var openError))
        {
            Console.Error.WriteLine("No WinUSB braroNo mic found: " + openError);
            Console.Error.WriteLine("(The mic must run WCID firmware >= 26.5.3 and be bound to WinUSB.)");
            return 3;
        }

        try
        {
            // Command names match in any case; any other word falls through to the named-parameter
            // lookup.
            var command = args[0].ToLowerInvariant();
            switch (command)
            {
                case "read_version":
                {
                    var version = mic.ReadVersion(out var error);
                    if (version == null) return Fail(error);
                    Console.WriteLine("Version: " + version);
                    return 0;
                }
                case "write_upgrade":
                    return WriteUpgrade(mic, args);
                case "reboot":
                    return Done(mic.Reboot(out var rebootError), rebootError);
                case "revert":
                    return Done(mic.RevertToFactory(out var revertError), revertError);

                // Read every named vfctrl param, reporting errors inline.
                case "dump":
                    return Dump(mic);

                case "get":
                case "set":
                    return GenericParam(mic, args);

                // Named params: without a value the param is read, with one it is written,
                // e.g. "AGCGAIN 6", "CNIONOFF 1".
                default:
                    return NamedParam(mic, args);
            }
        }
        catch (Exception ex) when (ex is FormatException or OverflowException)
        {
            // A FormatException or OverflowException from ParseByte, int.Parse or float.Parse ends
            // here as exit code 2.
            Console.Error.WriteLine("invalid numeric argument");
            return 2;
        }
    }

    private static int WriteUpgrade(MicWinUsbControl mic, string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: write_upgrade <file.bin>");
            return 2;
        }

        var path = args[1];
        if (!File.Exists(path))
        {
            Console.Error.WriteLine("file not found: " + path);
            return 2;
        }

        var image = File.ReadAllBytes(path);
        // Prints the unpadded length; the device is told the size rounded up to a multiple of 256.
        Console.WriteLine($"Sending file size: 0x{image.Length:X}");
        // Starts at -1 so the first report of 0 percent is printed; repeats of the same percentage
        // are then suppressed.
        var last = -1;
        if (!mic.WriteUpgrade(image, pct =>
        {
            if (pct != last)
            {
                last = pct;
                Console.WriteLine($"Progress: {pct}%");
            }
        }, out var error))
        {
            return Fail(error);
        }

        Console.WriteLine("done");
        return 0;
    }

    /// <summary>Positional-resid parameter read/write: get|set &lt;resid&gt; &lt;offset&gt; [int|float] [value].</summary>
    private static int GenericParam(MicWinUsbControl mic, string[] args)
    {
        // set needs one argument more than get, the value: "get 0x13 3 float" has 4 arguments and
        // "set 0x13 3 float 6.0" has 5.
        var setting = args[0].Equals("set", StringComparison.OrdinalIgnoreCase);
        if (args.Length < (setting ? 5 : 4))
        {
            Usage();
            return 2;
        }

        var resid = ParseByte(args[1]);
        var offset = ParseByte(args[2]);
        // Any type word other than "float", including "int" or a typo, selects the integer
        // encoding.
        var isFloat = args[3].Equals("float", StringComparison.OrdinalIgnoreCase);

        return setting
            ? WriteParam(mic, resid, offset, isFloat, args[4])
            : ReadParam(mic, resid, offset, isFloat);
    }

    /// <summary>
    /// braroNo named parameters run against the named vfctrl tuning table
    /// (VfctrlParams) — read for a parameter name, write for a parameter name and value.
    /// </summary>
    private static int NamedParam(MicWinUsbControl mic, string[] args)
    {
        // Uppercased to match the table keys, so "agcgain" finds AGCGAIN.
        var name = args[0].ToUpperInvariant();
        if (!VfctrlParams.Table.TryGetValue(name, out var entry))
        {
            Console.Error.WriteLine("unknown command/param: " + args[0]);
            Usage();
            return 2;
        }

        // Arguments after the value are ignored.
        if (args.Length >= 2)
        {
            // Checked before any transfer, so a read-only parameter is never sent a write.
            if (!entry.CanWrite)
            {
                Console.Error.WriteLine($"{name} is read-only");
                return 2;
            }
            return WriteParam(mic, entry.Resid, entry.Offset, entry.IsFloat, args[1]);
        }

        if (!entry.CanRead)
        {
            // Reading it would wedge the mic, so it is rejected here rather than sent.
            Console.Error.WriteLine($"{name} is write-only (reading it would wedge the mic)");
            return 2;
        }
        return ReadParam(mic, entry.Resid, entry.Offset, entry.IsFloat);
    }

    /// <summary>
    /// Read every named vfctrl parameter and print "NAME = value (0x..:..)",
    /// one per line. Write-only entries are reported rather than read, since
    /// reading them would wedge the mic.
    /// </summary>
    private static int Dump(MicWinUsbControl mic)
    {
        // Sorted by resource id and then offset, so the output is grouped by resource whatever the
        // table's order.
        var entries = VfctrlParams.Table.OrderBy(kv => kv.Value.Resid).ThenBy(kv => kv.Value.Offset).ToList();
        // The longest name sets the PadRight width, so the "=" signs line up; an empty table gives
        // zero.
        var width = entries.Count == 0 ? 0 : entries.Max(kv => kv.Key.Length);

        // Supplies a message when a read failed with an empty error.
        static string Err(string e) => string.IsNullOrEmpty(e) ? "read failed" : e;

        var failures = 0;
        var consecutiveFailures = 0;
        foreach (var (name, entry) in entries)
        {
            // Write-only entries are listed without a read and count as neither failure nor
            // success, so they do not break a run of failures.
            if (!entry.CanRead)
            {
                Console.WriteLine($"{name.PadRight(width)} = <write-only>   (0x{entry.Resid:X2}:{entry.Offset})");
                continue;
            }

            bool ok;
            string rendered;
            if (entry.IsFloat)
            {
                ok = mic.GetParamFloat(entry.Resid, entry.Offset, out var fl, out var err);
                rendered = ok ? fl.ToString(CultureInfo.InvariantCulture) : "<error: " + Err(err) + ">";
            }
            else
            {
                ok = mic.GetParamInt(entry.Resid, entry.Offset, out var iv, out var err);
                rendered = ok ? iv.ToString(CultureInfo.InvariantCulture) : "<error: " + Err(err) + ">";
            }
            Console.WriteLine($"{name.PadRight(width)} = {rendered}   (0x{entry.Resid:X2}:{entry.Offset})");

            if (ok)
            {
                // A successful read restarts the count of back-to-back failures.
                consecutiveFailures = 0;
            }
            else
            {
                failures++;
                consecutiveFailures++;

                // Stop after six failed reads in a row: the mic has stopped responding.
                if (consecutiveFailures >= 6)
                {
                    Console.Error.WriteLine(
                        $"aborting: {consecutiveFailures} reads failed back-to-back — " +
                        $"the mic stopped responding");
                    return 1;
                }
            }
        }
        // Returns exit code 1 if any read failed, even though the dump ran to the end.
        return failures == 0 ? 0 : 1;
    }

    private static int ReadParam(MicWinUsbControl mic, byte resid, byte offset, bool isFloat)
    {
        if (isFloat)
        {
            if (!mic.GetParamFloat(resid, offset, out var value, out var error)) return Fail(error);
            Console.WriteLine(value.ToString(CultureInfo.InvariantCulture));
        }
        else
        {
            if (!mic.GetParamInt(resid, offset, out var value, out var error)) return Fail(error);
            Console.WriteLine(value.ToString(CultureInfo.InvariantCulture));
        }
        return 0;
    }

    private static int WriteParam(MicWinUsbControl mic, byte resid, byte offset, bool isFloat, string valueText)
    {
        // SetParam writes the raw register value with an encoding flag; no response
        // is read back.
        bool ok;
        string error;
        if (isFloat)
        {
            // The invariant culture makes "1.5" parse the same way under any locale.
            ok = mic.SetParamFloat(resid, offset, float.Parse(valueText, CultureInfo.InvariantCulture), out error);
        }
        else
        {
            ok = mic.SetParamInt(resid, offset, int.Parse(valueText, CultureInfo.InvariantCulture), out error);
        }
        return Done(ok, error);
    }

    /// <summary>
    /// "0x1a" is parsed as hexadecimal and gives 26; anything else is read as decimal, so "26"
    /// gives the same byte.
    /// </summary>
    private static byte ParseByte(string text)
    {
        if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            return Convert.ToByte(text.Substring(2), 16);
        }
        return byte.Parse(text, CultureInfo.InvariantCulture);
    }

    private static int Done(bool ok, string error)
    {
        if (!ok) return Fail(error);
        Console.WriteLine("done");
        return 0;
    }

    private static int Fail(string error)
    {
        // Falls back to a generic message when the failing call left error empty.
        Console.Error.WriteLine(string.IsNullOrEmpty(error) ? "error" : error);
        return 1;
    }

    private static void Usage()
    {
        // The usage text goes to stderr, like the errors that trigger it.
        Console.Error.WriteLine(
            "brarono-mic-cli — pilot the braroNo USB mic over WinUSB\n\n" +
            "  read_version                       print firmware version\n" +
            "  write_upgrade <file.bin>           flash an upgrade image, then it must reboot\n" +
            "  reboot                             reboot the mic\n" +
            "  revert                             revert to factory firmware\n\n" +
            "  dump                               read every named vfctrl param (NAME = value)\n" +
            "  <PARAM> [value]                    read (no value) or write a named vfctrl param\n" +
            "                                     e.g.  AGCONOFF 1     AGCGAIN 6     AGCGAIN\n" +
            "  get <resid> <offset> int|float     generic read  (resid/offset accept 0x..)\n" +
            "  set <resid> <offset> int|float v   generic write");
    }
}
