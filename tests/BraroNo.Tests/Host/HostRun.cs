using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BraroNo.Tests.Host;

/// <summary>
/// Runs the main program as the README starts it (dotnet braroNo.dll), on an app data folder of
/// its own ($XDG_DATA_HOME/braroNo), and collects what it prints. Disposing ends every process of
/// the run, relaunched ones included (they inherit the environment).
/// </summary>
sealed class HostRun : IDisposable
{
	public readonly string Root = Directory.CreateTempSubdirectory("brarono-host-").FullName;
	public string AppData => Path.Combine(Root, "braroNo");
	private readonly ConcurrentQueue<string> _lines = new();

	public HostRun() => Directory.CreateDirectory(AppData);

	public static string ProgramDll
	{
		get
		{
			var bin = AppContext.BaseDirectory.TrimEnd('/');
			var config = Path.GetFileName(Path.GetDirectoryName(bin)!);
			var root = Path.GetFullPath(Path.Combine(bin, "../../../../.."));
			return Path.Combine(root, "BraroNo.Avalonia", "bin", config, "net10.0", "braroNo.dll");
		}
	}

	public string Output => string.Join("\n", _lines);

	/// <summary>The file the libcef stand-in reads a serial chooser request from.</summary>
	public string SerialChooserRequest => Path.Combine(Root, "serial-chooser-request");

	/// <summary>The simulated media devices of the run ($BRARONO_MEDIA_DEVICES).</summary>
	public string MediaDevices => Path.Combine(Root, "media-devices.json");

	/// <summary>The file the winscard stand-in reads the tag on its reader from.</summary>
	public string NfcTag => Path.Combine(Root, "nfc-tag");

	/// <summary>Start the program with no X display to open.</summary>
	public bool NoDisplay;

	/// <summary>The device ids the README's start passes (MachineBridge reads them, else the registry).</summary>
	public string[] DeviceIds = ["--lv-deviceid=kiosk-1", "--lv-deviceid2=kiosk-2"];

	/// <summary>More environment for the program (e.g. the stand-ins' state files).</summary>
	public readonly Dictionary<string, string> Env = new();

	/// <summary>Start the program in its own folder, as a shortcut to it does.</summary>
	public bool InProgramFolder;

	/// <summary>A command the program runs under (e.g. unshare), "dotnet ..." appended to it.</summary>
	public string[] Prefix = [];

	public ProgramProcess Start(params string[] args)
	{
		var psi = new ProcessStartInfo(Prefix.FirstOrDefault() ?? "dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
		foreach (var arg in Prefix.Skip(1).Concat(Prefix.Length > 0 ? ["dotnet"] : []))
			psi.ArgumentList.Add(arg);
		psi.ArgumentList.Add(ProgramDll);
		foreach (var arg in args.Concat(DeviceIds))
			psi.ArgumentList.Add(arg);
		psi.Environment["XDG_DATA_HOME"] = Root;
		psi.Environment["BRARONO_MEDIA_DEVICES"] = MediaDevices;
		psi.Environment["BRARONO_SERIAL_CHOOSER_REQUEST"] = SerialChooserRequest;
		psi.Environment["BRARONO_NFC_TAG"] = NfcTag;
		psi.Environment["BRARONO_DISPLAY_STATE"] = Path.Combine(Root, "display");
		if (NoDisplay)
			psi.Environment.Remove("DISPLAY");
		foreach (var (name, value) in Env)
			psi.Environment[name] = value;
		if (InProgramFolder)
			psi.WorkingDirectory = Path.GetDirectoryName(ProgramDll)!;
		var process = new ProgramProcess { StartInfo = psi };
		process.OutputDataReceived += (_, e) => { if (e.Data != null) _lines.Enqueue(e.Data); };
		process.ErrorDataReceived += (_, e) => { if (e.Data != null) _lines.Enqueue(e.Data); };
		process.Start();
		process.BeginOutputReadLine();
		process.BeginErrorReadLine();
		return process;
	}

	public bool WaitFor(Func<bool> condition, int seconds)
	{
		var until = DateTime.UtcNow.AddSeconds(seconds);
		while (DateTime.UtcNow < until)
		{
			if (condition())
				return true;
			Thread.Sleep(200);
		}
		return condition();
	}

	public bool WaitForOutput(string text, int seconds) => WaitFor(() => Output.Contains(text), seconds);

	/// <summary>Processes of this run still alive (the program, its relaunches and helpers).</summary>
	public List<int> Alive()
	{
		var marker = "XDG_DATA_HOME=" + Root;
		var pids = new List<int>();
		foreach (var dir in Directory.GetDirectories("/proc"))
		{
			if (!int.TryParse(Path.GetFileName(dir), out var pid))
				continue;
			try
			{
				if (File.ReadAllText(Path.Combine(dir, "environ")).Split('\0').Contains(marker)
					&& !File.ReadAllText(Path.Combine(dir, "stat")).Contains(") Z "))
					pids.Add(pid);
			}
			catch (Exception) { }
		}
		return pids;
	}

	/// <summary>The boot record the last run wrote (BootInfo).</summary>
	public JsonElement BootRecord() => JsonDocument.Parse(File.ReadAllText(Path.Combine(AppData, "boot_info.json"))).RootElement;

	public string WritePage(string name, string html)
	{
		var path = Path.Combine(Root, name);
		File.WriteAllText(path, html);
		return path;
	}

	/// <summary>Writes app.asar with these files into the app data folder, and app.yml naming its SHA-512.</summary>
	public void WriteDataAsar(params (string Name, string Text)[] files)
	{
		var bytes = Shared.AsarTests.Pack(files);
		File.WriteAllBytes(Path.Combine(AppData, "app.asar"), bytes);
		File.WriteAllText(Path.Combine(AppData, "app.yml"), $"version: 1.2.3\nsha512: {Convert.ToBase64String(SHA512.HashData(bytes))}\n");
	}

	public void Dispose()
	{
		// A relaunch chain may start a new process between two rounds.
		for (var round = 0; round < 20 && Alive().Count > 0; round++)
		{
			foreach (var pid in Alive())
			{
				try { Process.GetProcessById(pid).Kill(true); } catch (Exception) { }
			}
			Thread.Sleep(300);
		}
		try { Directory.Delete(Root, true); } catch (Exception) { }
	}
}

/// <summary>The program's process: a wait that sees it exit also waits for the last of its output.</summary>
sealed class ProgramProcess : Process
{
	public new bool WaitForExit(int milliseconds)
	{
		if (!base.WaitForExit(milliseconds))
			return false;
		base.WaitForExit();
		return true;
	}
}
