using System.Diagnostics;

namespace Xilium.CefGlue.BrowserProcess.Helpers;

/// <summary>
/// Monitors a parent process and terminates the current one when the parent exits.
/// </summary>
public static class ParentProcessMonitor
{
	/// <summary>
	/// Starts a monitoring task for the specified parent process.
	/// </summary>
	public static void StartMonitoring(int parentProcessId)
	{
		Task.Factory.StartNew(
			() => AwaitParentProcessExit(parentProcessId),
			TaskCreationOptions.LongRunning
		);
	}

	/// <summary>
	/// async void: exceptions here cannot reach any caller, so each step catches its own.
	/// </summary>
	private static async void AwaitParentProcessExit(int parentProcessId)
	{
		try
		{
			var parentProcess = Process.GetProcessById(parentProcessId);
			await parentProcess.WaitForExitAsync();
		}
		catch (Exception)
		{
		}

		// Waits one second after the parent exits, or after the lookup fails, before this process
		// ends.
		await Task.Delay(1000);

		try
		{
			Process.GetCurrentProcess().Kill();
		}
		catch
		{
			// Fallback when Kill throws.
			Environment.Exit(1);
		}
	}
}
