/*
 * Entry point that routes CEF helper invocations (any argument starting "--type=") to
 * SubprocessEntry. The main path installs crash handlers, initializes config and enforces a single
 * instance through a named mutex unless --force is given. It then runs boot-time health steps and
 * starts Avalonia, initializing the CEF runtime in AfterSetup. When the desktop lifetime ends,
 * RunApp stops the reboot poller and shuts CEF down on a background thread with a 10-second limit,
 * killing child processes if it overruns. Crashes are written to files, sent to telemetry and
 * turned into a restart request, which Main carries out after RunApp returns or throws.
 */
using Avalonia;
using Avalonia.Win32;
using Xilium.CefGlue;
using Xilium.CefGlue.BrowserProcess;
using Xilium.CefGlue.Common;
using Xilium.CefGlue.Common.Shared.Helpers;


namespace BraroNo.Avalonia;

class Program
{
	/// <summary>
	/// Held in a static field so the named mutex stays owned for as long as the process runs.
	/// </summary>
	private static Mutex? _appMutex;

	[STAThread]
	private static int Main(string[] args)
	{
		// CEF starts its helper processes with a --type= switch, so this tells helpers from the
		// main process.
		bool hasCefSubprocessArgs = args.Any(a => a.StartsWith("--type="));

		if (hasCefSubprocessArgs)
		{
			int exitCode = SubprocessEntry.Run(args);
			// A negative result falls through to the main-process startup path below.
			if (exitCode >= 0)
				return exitCode;
		}

		// Setup global exception handler
		AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
		{
			// The process may be terminating here, so the restart that HandleCrash requests is
			// executed immediately.
			HandleCrash(e.ExceptionObject as Exception);
			BraroNoCefConfig.AppShutdown?.ExecutePendingRestart();
		};
		TaskScheduler.UnobservedTaskException += (sender, e) =>
		{
			HandleCrash(e.Exception);
			// SetObserved keeps the unobserved task exception from escalating after it has been
			// recorded.
			e.SetObserved();
		};

		// GetChildProcesses is passed as a callback for config code that needs to enumerate child
		// processes.
		BraroNoCefConfig.Initialize(args, GetChildProcesses);

		if (BraroNoCefConfig.IsMainProcess
		&& !BraroNoCefConfig.ArgsFlags.Contains("--force")
		&& !BraroNoCefConfig.ArgsDictionary.ContainsKey("--force"))
		{
			// initiallyOwned is true; createdNew is false when another process already holds
			// "brarono", and this one then exits with 0.
			_appMutex = new Mutex(true, "brarono", out bool createdNew);
			if (!createdNew)
			{
				return 0;
			}
		}

		// Boot trace + cache self-heal run BEFORE CEF init.
		BootInfo.Initialize(BraroNoCefConfig.AppDataPath);

		// Clear NDI leftovers before any code that may init NDI.
		Xilium.CefGlue.Common.Shared.Helpers.NdiCrashGuard.Shared.ClearLeftovers();

		// Uses the previous-run verdict and boot id that BootInfo.Initialize just produced.
		CacheHealth.RunAtBoot(
			BraroNoCefConfig.AppDataPath,
			BraroNoCefConfig.CachePath,
			BootInfo.PreviousRunVerdict,
			BootInfo.BootId
		);
		MediaErrorUplink.RotateAtStartup(BraroNoCefConfig.AppDataPath);

		int exit;
		try
		{
			exit = RunApp(args);
		}
		catch (Exception ex)
		{
			// Crash during the app lifetime: handle it, then run the pending restart below.
			HandleCrash(ex);
			exit = 1;
		}

		// Runs after both normal and crashed exits, so a restart requested during the run happens
		// before returning.
		BraroNoCefConfig.AppShutdown?.ExecutePendingRestart();
		return exit;
	}

	/// <summary>
	/// Returns the direct children found; any failure yields a partial or empty list instead of
	/// throwing.
	/// </summary>
	private static IList<System.Diagnostics.Process> GetChildProcesses(System.Diagnostics.Process process)
	{
		var children = new List<System.Diagnostics.Process>();
		try
		{
			if (OperatingSystem.IsWindows())
			{
				GetChildProcessesWindows(process, children);
			}
			else
			{
				// pgrep -P prints the PIDs whose parent is the given PID, one per line.
				var psi = new System.Diagnostics.ProcessStartInfo
				{
					FileName = "pgrep",
					Arguments = $"-P {process.Id}",
					RedirectStandardOutput = true,
					UseShellExecute = false,
					CreateNoWindow = true
				};
				using (var pgrep = System.Diagnostics.Process.Start(psi))
				{
					if (pgrep != null)
					{
						var output = pgrep.StandardOutput.ReadToEnd();
						// Output is read fully before waiting, so a full pipe buffer cannot block
						// pgrep from exiting.
						pgrep.WaitForExit();
						foreach (var pidStr in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
						{
							if (int.TryParse(pidStr.Trim(), out int pid))
							{
								try
								{
									// A child that exits between listing and lookup throws here
									// and is skipped.
									children.Add(System.Diagnostics.Process.GetProcessById(pid));
								}
								catch { }
							}
						}
					}
				}
			}
		}
		catch { }
		return children;
	}

	[System.Runtime.Versioning.SupportedOSPlatform("windows")]
	private static void GetChildProcessesWindows(System.Diagnostics.Process process, List<System.Diagnostics.Process> children)
	{
		// The WMI query matches only direct children by ParentProcessId.
		using var searcher = new System.Management.ManagementObjectSearcher($"SELECT ProcessId FROM Win32_Process WHERE ParentProcessId = {process.Id}");
		foreach (System.Management.ManagementObject obj in searcher.Get())
		{
			try
			{
				int childPid = Convert.ToInt32(obj["ProcessId"]);
				children.Add(System.Diagnostics.Process.GetProcessById(childPid));
			}
			catch { }
		}
	}

	private static int RunApp(string[] args)
	{
		var settings = BraroNoCefConfig.CreateSettings();
		Telemetry.SetPathFormatter(PathFormatter.Instance);

		int restartCount = 0;
		if (BraroNoCefConfig.ArgsDictionary.TryGetValue("--restart", out var restartArg))
		{
			// A missing or non-numeric --restart value leaves restartCount at 0.
			int.TryParse(restartArg, out restartCount);
		}

		BootInfo.EmitProcessStarted(restartCount);

		// Route secret store logging to the proxy log
		Xilium.CefGlue.Common.Shared.Helpers.LocalSecretStore.Default.Log = Proxy.Log;

		Proxy.InitializeProxy(PathFormatter.Instance, BraroNoCefConfig.AppShutdown);

		try
		{
			// Returns how many legacy files were moved; failures are logged and startup continues.
			var migrated = LocalSecretStore.Default.MigrateLegacyFiles(BraroNoCefConfig.AppDataPath);
			if (migrated > 0) Proxy.Log($"LocalSecretStore - {migrated} legacy secret file(s) moved to DPAPI");
		}
		catch (Exception ex)
		{
			Proxy.Log($"LocalSecretStore - startup migration failed: {ex.GetType().Name}: {ex.Message}");
		}

		CacheHealth.EmitBootTelemetry();

		// The --lv-server-func argument overrides the built-in server address.
		var serverUrl = BraroNoCefConfig.ArgsDictionary.TryGetValue("--lv-server-func", out var func) ? func : "https://server.example";
		RebootPollService.Start(BraroNoCefConfig.AppDataPath, serverUrl);

		// StartWithClassicDesktopLifetime blocks until the app exits, so the lines after it run at
		// shutdown.
		AppBuilder.Configure<App>()
				.UsePlatformDetect()
				.With(new Win32PlatformOptions
				{
					// Per-monitor DPI awareness on host
					DpiAwareness = Win32DpiAwareness.PerMonitorDpiAware
				})
				.AfterSetup(_ =>
				{
					// AfterSetup runs once Avalonia's platform is set up, before the lifetime
					// starts, so CEF is ready before windows use it.
					CefRuntimeLoader.AppDataPath = BraroNoCefConfig.AppDataPath;
					CefRuntimeLoader.StartUrl = BraroNoCefConfig.StartUrl;

					// Forward launch flags (--lv-*, --dbg) to the subprocesses
					// via CefRuntimeLoader.CustomArgs.
					// Flags with no value map to "".
					foreach (var kv in BraroNoCefConfig.ArgsDictionary)
					{
						// Example: with "--lv-mode"="x" and "--other"="1", only "--lv-mode" is
						// copied; a bare "--dbg" flag maps to "".
						if (kv.Key.StartsWith("--lv-", StringComparison.OrdinalIgnoreCase)
							|| kv.Key.Equals("--dbg", StringComparison.OrdinalIgnoreCase))
						{
							CefRuntimeLoader.CustomArgs[kv.Key] = kv.Value;
						}
					}
					foreach (var flag in BraroNoCefConfig.ArgsFlags)
					{
						if (flag.StartsWith("--lv-", StringComparison.OrdinalIgnoreCase)
							|| flag.Equals("--dbg", StringComparison.OrdinalIgnoreCase))
						{
							CefRuntimeLoader.CustomArgs[flag] = "";
						}
					}

					// CEF logs on request
					if (Array.Exists(Environment.GetCommandLineArgs(), arg => arg.Equals("--cef-logs", StringComparison.OrdinalIgnoreCase)))
					{
						// Reads the raw process command line rather than the parsed collections.
						CefRuntimeLoader.CustomArgs["--vmodule"] = "webrtc_video_engine=1";
					}
					// CustomArgs must be filled before this call for the flags to reach the
					// subprocesses.
					CefRuntimeLoader.Initialize(settings, BraroNoCefFlags.GetFlags(), null);
					BraroNoCefConfig.ConfigureCrossOriginWhitelist();
				})
				.StartWithClassicDesktopLifetime(args);

		RebootPollService.Stop();
		Cleanup();
		return 0;
	}

	private static void Cleanup()
	{
		try
		{
			Thread.Sleep(100);
			var cleanupThread = new Thread(() =>
			{
				try
				{
					CefRuntime.Shutdown();
				}
				catch { }
			})
			{
				// A background thread cannot keep the process alive if Shutdown hangs.
				IsBackground = true,
			};
			cleanupThread.Start();

			// Wait for CefRuntime.Shutdown with timeout
			if (!cleanupThread.Join(TimeSpan.FromSeconds(10)))
			{
				// Only the direct children found by GetChildProcesses are killed.
				Proxy.Log("CefRuntime.Shutdown timed out after 10s, force-killing child processes");
				ForceKillChildProcesses();
			}
		}
		catch { }
	}

	private static void ForceKillChildProcesses()
	{
		try
		{
			var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
			var children = GetChildProcesses(currentProcess);
			foreach (var child in children)
			{
				try { child.Kill(); } catch { }
			}
		}
		catch { }
	}

	private static void HandleCrash(Exception? exception)
	{
		try
		{
			// Format "s" gives yyyy-MM-ddTHH:mm:ss; colons become hyphens because Windows file
			// names cannot contain them. crash.txt always holds the latest crash.
			var crashFileName = $"crash_{DateTime.Now:s}.txt".Replace(':', '-');
			var crashFilePath = Path.Combine(BraroNoCefConfig.AppDataPath, crashFileName);

			File.WriteAllText(crashFilePath, $"{DateTime.Now}\n{exception}");
			File.WriteAllText(Path.Combine(BraroNoCefConfig.AppDataPath, "crash.txt"), $"{DateTime.Now}\n{exception}");
		}
		catch { }

		// Telemetry before AppShutdown.Restart
		try
		{
			// Set again because a crash can occur before RunApp has set the formatter.
			Telemetry.SetPathFormatter(PathFormatter.Instance);
			Telemetry.TrackException(exception);
		}
		catch { }

		try
		{
			// Only records the restart request; Main and the unhandled-exception handler call
			// ExecutePendingRestart afterwards.
			BraroNoCefConfig.AppShutdown?.Restart(
				"UnhandledException",
				exception?.GetType().FullName + ": " + exception?.Message
			);
		}
		catch { }
	}
}
