using System.Collections.Concurrent;
using System.Diagnostics;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace BraroNo.Avalonia;

/// <summary>
/// Ends the program on request: Shutdown closes it for good and starts the processes registered to
/// run on exit; Restart closes it and leaves a restart pending, which Main (or the crash handler)
/// carries out with ExecutePendingRestart. The first request wins; later ones are ignored.
/// </summary>
public class AppShutdown
{
	private readonly string[] _args;
	private readonly Func<Process, IList<Process>>? _getChildren;
	private readonly ConcurrentDictionary<string, (string Path, string Args)> _exitProcesses = new();
	private int _requested;
	private int _restartExecuted;

	public AppShutdown(string[] args, Func<Process, IList<Process>>? getChildren)
	{
		_args = args;
		_getChildren = getChildren;
	}

	public bool PendingRestart { get; private set; }

	public void Restart(string reason, string? detail = null)
	{
		if (Interlocked.Exchange(ref _requested, 1) != 0)
			return;
		PendingRestart = true;
		Log($"restart requested: {reason}{(detail == null ? "" : " (" + detail + ")")}");
		BootInfo.RecordShutdown(reason, detail);
		CloseApplication();
	}

	public void Shutdown(string reason, string? detail)
	{
		if (Interlocked.Exchange(ref _requested, 1) != 0)
			return;
		Log($"shutdown requested: {reason}{(detail == null ? "" : " (" + detail + ")")}");
		BootInfo.RecordShutdown(reason, detail);
		StartExitProcesses();
		CloseApplication();
	}

	/// <summary>Registers a program to start when the app shuts down; a key registered again is replaced.</summary>
	public void RegisterExitProcess(string key, string path, string args)
	{
		if (!string.IsNullOrEmpty(key) && !string.IsNullOrEmpty(path))
			_exitProcesses[key] = (path, args ?? "");
	}

	public void UnregisterExitProcess(string key)
	{
		if (key != null)
			_exitProcesses.TryRemove(key, out _);
	}

	/// <summary>
	/// Relaunches the program once with --restart=N+1. This process still holds the single-instance
	/// mutex, so the new one is told --force; children left over from this run are ended first.
	/// </summary>
	public void ExecutePendingRestart()
	{
		if (!PendingRestart || Interlocked.Exchange(ref _restartExecuted, 1) != 0)
			return;
		try
		{
			if (_getChildren != null)
			{
				foreach (var child in _getChildren(Process.GetCurrentProcess()))
				{
					try { child.Kill(true); } catch { }
				}
			}

			var psi = new ProcessStartInfo { UseShellExecute = false };
			var processPath = Environment.ProcessPath ?? "dotnet";
			psi.FileName = processPath;
			// Started through the dotnet host, the program's own dll comes first.
			if (Path.GetFileNameWithoutExtension(processPath).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
				psi.ArgumentList.Add(typeof(AppShutdown).Assembly.Location);
			foreach (var arg in RestartArguments(_args))
				psi.ArgumentList.Add(arg);
			Log("relaunching: " + string.Join(' ', psi.ArgumentList));
			Process.Start(psi);
		}
		catch (Exception ex)
		{
			Log($"relaunch failed: {ex.Message}");
		}
	}

	/// <summary>The arguments for the next run: these without --restart, then --restart=N+1 and --force.</summary>
	public static string[] RestartArguments(string[] args)
	{
		int count = 0;
		var next = new List<string>();
		foreach (var arg in args)
		{
			var key = arg.Split('=', 2)[0];
			if (key == "--restart")
			{
				var parts = arg.Split('=', 2);
				if (parts.Length > 1)
					int.TryParse(parts[1], out count);
				continue;
			}
			next.Add(arg);
		}
		next.Add("--restart=" + (count + 1));
		if (!next.Contains("--force"))
			next.Add("--force");
		return next.ToArray();
	}

	private void StartExitProcesses()
	{
		foreach (var (key, (path, args)) in _exitProcesses)
		{
			try
			{
				Process.Start(new ProcessStartInfo(path, args) { UseShellExecute = false });
				Log($"exit process {key} started: {path} {args}");
			}
			catch (Exception ex)
			{
				Log($"exit process {key} failed: {ex.Message}");
			}
		}
	}

	private static void CloseApplication()
	{
		try
		{
			Dispatcher.UIThread.Post(() =>
			{
				if (global::Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
					lifetime.Shutdown();
			});
		}
		catch
		{
			// No UI yet: Main ends on its own and runs the pending restart.
		}
	}

	private static void Log(string message)
	{
		Console.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [AppShutdown] {message}");
	}
}
