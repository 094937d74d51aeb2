/*
 * Exposes an "audio" object under a parent bridge so page script can read and set volume, list
 * output devices, pick the default endpoint, raise capture levels, reconnect Bluetooth devices and
 * forward audio flags to the browser process. Most promise-returning functions read their
 * arguments on the calling thread, then hand work to ExecutePromise, which usually calls the
 * shared STA audio thread's manager through RunAsync. Results come back as functions that build V8
 * values, not as V8 values. Capture-mic and filter choices are static, shared by every instance
 * under one lock. Manager volume events are copied onto the bridge object on the render thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Media.Devices;
using Xilium.CefGlue;
using Xilium.CefGlue.BrowserProcess;
using static Xilium.CefGlue.BrowserProcess.CefV8ValueExtensions;

namespace Xilium.CefGlue.BrowserProcess.Bridges;

public class AudioBridge : BaseBridge
{
	private readonly Bridges.V8Handler handler;
	private readonly CefV8Value bridge;
	private readonly IPathFormatter pathFormatter;
	private readonly Action<VolumeInfo> _changedHandler;
	/// <summary>
	/// Counts change events for this instance only. Its value is mirrored onto the read-only bridge
	/// property, so script can spot a new event by comparing counts.
	/// </summary>
	private int _volumeChangedCounter;
	/// <summary>
	/// Guards the three static values below. It also guards the comparison against the capture-mic
	/// sequence number.
	/// </summary>
	private static readonly object _activeStateLock = new object();
	private static string _activeCaptureMicLabel;
	private static string _activeCaptureMicId;
	/// <summary>
	/// Each SetActiveCaptureMic call takes the next number, and only the newest call may store its
	/// result. Example: call A gets 1 and call B gets 2; if A's lookup finishes after B's, 1 != 2,
	/// so A's result is dropped.
	/// </summary>
	private static int _activeCaptureMicSeq;
	/// <summary>
	/// Stays the filter name until script sets a non-blank one.
	/// </summary>
	private static string _activeAudioFilter = "rnnoise";

	public static string ActiveCaptureMicLabel { get { lock (_activeStateLock) return _activeCaptureMicLabel; } }
	public static string ActiveCaptureMicId { get { lock (_activeStateLock) return _activeCaptureMicId; } }
	public static string ActiveAudioFilter { get { lock (_activeStateLock) return _activeAudioFilter; } }

	public AudioBridge(CefFrame frame, IPathFormatter pathFormatter, CefV8Value parentBridge) : base(frame)
	{
		handler = new Bridges.V8Handler(parentBridge, "audio");
		bridge = handler.Bridge;
		this.pathFormatter = pathFormatter;

		// Fetched here only to decide whether to subscribe; the other methods fetch the thread
		// again on each call.
		var staAudioThread = SharedResources.GetAudioThread();

		handler.RegisterJsFunction(GetVolume, "GetVolume");
		handler.RegisterJsFunction(SetVolume, "SetVolume");
		handler.RegisterJsFunction(SetDefaultAudio, "SetDefaultAudio");
		handler.RegisterJsFunction(GetAudioDevices, "GetAudioDevices");
		handler.RegisterJsFunction(SetAudioCaptureLevelToMax, "SetAudioCaptureLevelToMax");
		handler.RegisterJsFunction(StartPairBTDevices, "StartPairBTDevices");
		handler.RegisterJsFunction(SetActiveCaptureMic, "SetActiveCaptureMic");
		handler.RegisterJsFunction(SetActiveAudioFilter, "SetActiveAudioFilter");
		handler.RegisterJsFunction(SetSpeakersMuted, "SetSpeakersMuted");
		handler.RegisterJsFunction(SetRoomMicrophoneZeroed, "SetRoomMicrophoneZeroed");
		handler.RegisterJsFunction(SetGlobalAudioFilter, "SetGlobalAudioFilter");

		// Starts at 0 and is read-only, so page script cannot reset it. It stays deletable: V8 lets
		// nobody, this bridge included, change the value of a read-only undeletable property.
		bridge.SetValue("volumeChangedCounter", CefV8Value.CreateInt(0), CefV8PropertyAttribute.ReadOnly);

		// The delegate is kept in a field so that Dispose can remove the same instance from the
		// event.
		if (staAudioThread?.Manager != null)
		{
			_changedHandler = OnVolumeChanged;
			staAudioThread.Manager.Changed += _changedHandler;
		}
	}

	public CefV8Value SetActiveCaptureMic(CefV8Value obj, CefV8Value[] arguments)
	{
		string label = null;
		if (arguments.Length > 0 && arguments[0].IsString)
		{
			label = arguments[0].GetStringValue();
			// An empty string becomes null, so clearing the choice stores a null label.
			if (label != null && label.Length == 0)
				label = null;
		}
		// Taken synchronously, before any await, so the order of calls fixes the order of sequence
		// numbers.
		var mySeq = Interlocked.Increment(ref _activeCaptureMicSeq);
		return ExecutePromise(async (ct) =>
		{
			string id = null;
			try
			{
				if (!string.IsNullOrWhiteSpace(label))
				{
					var devices = await DeviceInformation.FindAllAsync(MediaDevice.GetAudioCaptureSelector());
					// Compares trimmed names, ignoring case, and the first match wins. If nothing
					// matches, id stays null while the label is still stored.
					id = devices.FirstOrDefault(d => d.Name.Trim().Equals(label.Trim(), StringComparison.OrdinalIgnoreCase))?.Id;
				}
			}
			catch { id = null; }
			// A failed lookup still stores the label, with a null id. A whitespace-only label
			// skips the lookup and is stored as given.
			lock (_activeStateLock)
			{
				if (mySeq == _activeCaptureMicSeq)
				{
					_activeCaptureMicLabel = label;
					_activeCaptureMicId = id;
				}
			}
		});
	}

	public CefV8Value SetActiveAudioFilter(CefV8Value obj, CefV8Value[] arguments)
	{
		// Runs synchronously with no promise. Non-string, empty or whitespace input leaves the
		// previous filter in place.
		if (arguments.Length > 0 && arguments[0].IsString)
		{
			var filter = arguments[0].GetStringValue();
			if (!string.IsNullOrWhiteSpace(filter))
				lock (_activeStateLock) { _activeAudioFilter = filter; }
		}
		return null;
	}

	public CefV8Value SetSpeakersMuted(CefV8Value obj, CefV8Value[] arguments)
	{
		SendBoolToBrowser("SetSpeakersMuted", arguments);
		return null;
	}

	public CefV8Value SetRoomMicrophoneZeroed(CefV8Value obj, CefV8Value[] arguments)
	{
		SendBoolToBrowser("SetRoomMicrophoneZeroed", arguments);
		return null;
	}

	public CefV8Value SetGlobalAudioFilter(CefV8Value obj, CefV8Value[] arguments)
	{
		// A missing or non-object argument sends nothing.
		if (arguments.Length == 0 || !arguments[0].IsObject)
			return null;
		var opts = arguments[0];
		var enabledV = opts.GetValue("enabled");
		var attenV = opts.GetValue("attenLimDb");
		var betaV = opts.GetValue("postFilterBeta");
		var msg = CefProcessMessage.Create("SetGlobalAudioFilter");
		// Sends true only for a real boolean true; a missing or non-boolean value sends false.
		msg.Arguments.SetBool(0, enabledV != null && enabledV.IsBool && enabledV.GetBoolValue());
		// Integers are accepted and sent as doubles. Example: {attenLimDb: 30} sends 30.0, while
		// {attenLimDb: "30"} or no value sends 100.0.
		msg.Arguments.SetDouble(1, attenV != null && (attenV.IsDouble || attenV.IsInt) ? attenV.GetDoubleValue() : 100.0);
		msg.Arguments.SetDouble(2, betaV != null && (betaV.IsDouble || betaV.IsInt) ? betaV.GetDoubleValue() : 0.0);
		// If the browser has no main frame, the message is dropped without notice.
		Frame.Browser.GetMainFrame()?.SendProcessMessage(CefProcessId.Browser, msg);
		return null;
	}

	private void SendBoolToBrowser(string messageName, CefV8Value[] arguments)
	{
		// Only a real boolean is forwarded, so 1 or "true" sends nothing.
		if (arguments.Length == 0 || !arguments[0].IsBool)
			return;
		var msg = CefProcessMessage.Create(messageName);
		msg.Arguments.SetBool(0, arguments[0].GetBoolValue());
		Frame.Browser.GetMainFrame()?.SendProcessMessage(CefProcessId.Browser, msg);
	}

	public CefV8Value SetDefaultAudio(CefV8Value obj, CefV8Value[] arguments)
	{
		string deviceId = null;
		if (arguments.Length > 0 && arguments[0].IsObject)
		{
			// Read before the promise starts; a missing "id" leaves deviceId null.
			deviceId = arguments[0].GetStringProperty("id");
		}

		return ExecutePromise(async (ct) =>
		{
			var staAudioThread = SharedResources.GetAudioThread();
			// With no audio thread or no id, the promise completes without doing anything. Errors
			// from the manager are swallowed below.
			if (staAudioThread == null || string.IsNullOrEmpty(deviceId))
			{
				return;
			}

			try
			{
				await staAudioThread.RunAsync(mgr => mgr.SetDefaultEndpoint(deviceId));
			}
			catch
			{
			}
		});
	}

	public CefV8Value GetAudioDevices(CefV8Value obj, CefV8Value[] arguments)
	{
		return ExecutePromise(async (ct) =>
		{
			var staAudioThread = SharedResources.GetAudioThread();
			string defaultIdLegacy = null;
			if (staAudioThread != null)
			{
				try
				{
					// If this fails, defaultIdLegacy stays null and no device is marked as
					// default.
					defaultIdLegacy = await staAudioThread.RunAsync(mgr => mgr.GetDefaultDeviceId());
				}
				catch { }
			}

			static System.Collections.Generic.IEnumerable<AudioDevice> MapDefaultFlags(System.Collections.Generic.IEnumerable<DeviceInformation> devices, string legacyId)
			{
				foreach (var device in devices)
				{
					// Uses containment, not equality, so a manager id found anywhere inside a
					// longer device Id counts as default. Example: "abc" matches "...{ABC}...".
					var isDefault = legacyId != null && device.Id.Contains(legacyId, StringComparison.OrdinalIgnoreCase);
					yield return new AudioDevice
					{
						ID = device.Id,
						FriendlyName = device.Name,
						DeviceFriendlyName = device.Name,
						IsDefault = isDefault,
					};
				}
			}
			var capturedDevices = new System.Collections.Generic.List<AudioDevice>();

			// Lists render (output) endpoints. If enumeration fails, the result is an empty array
			// rather than a rejected promise.
			try { capturedDevices.AddRange(MapDefaultFlags(await DeviceInformation.FindAllAsync(MediaDevice.GetAudioRenderSelector()), defaultIdLegacy)); } catch { }

			// The V8 array and objects are created only when ExecutePromise calls this function,
			// not during the async work.
			return () =>
			{
				var deviceJsValues = new System.Collections.Generic.List<CefV8Value>();
				var v8Array = CefV8Value.CreateArray(capturedDevices.Count);

				for (int i = 0; i < capturedDevices.Count; i++)
				{
					var deviceJs = CefV8Value.CreateObject(null, null);
					deviceJs.SetValue("id", CefV8Value.CreateString(capturedDevices[i].ID), CefV8PropertyAttribute.None);
					deviceJs.SetValue("name", CefV8Value.CreateString(capturedDevices[i].FriendlyName), CefV8PropertyAttribute.None);
					deviceJs.SetValue("isDefault", CefV8Value.CreateBool(capturedDevices[i].IsDefault), CefV8PropertyAttribute.None);
					deviceJs.SetValue("deviceFriendlyName", CefV8Value.CreateString(capturedDevices[i].DeviceFriendlyName), CefV8PropertyAttribute.None);
					deviceJsValues.Add(deviceJs);
					v8Array.SetValue(i, deviceJsValues[i]);
				}

				return v8Array;
			};
		});
	}

	public CefV8Value SetAudioCaptureLevelToMax(CefV8Value obj, CefV8Value[] arguments)
	{
		return ExecutePromise(async (ct) =>
		{
			var staAudioThread = SharedResources.GetAudioThread();
			if (staAudioThread == null)
			{
				return;
			}

			try
			{
				await staAudioThread.RunAsync(mgr => mgr.SetAllCaptureDevicesVolumeToMax());
			}
			catch
			{
			}
		});
	}

	/// <summary>
	/// Also used by SetVolume. defaultDeviceId is left off the object when the manager reports
	/// none.
	/// </summary>
	private static Func<CefV8Value> BuildVolumeV8(VolumeInfo info)
	{
		return () =>
		{
			var obj = CefV8Value.CreateObject(null, null);
			obj.SetValue("level", CefV8Value.CreateDouble(info.Level), CefV8PropertyAttribute.None);
			obj.SetValue("isMuted", CefV8Value.CreateBool(info.IsMuted), CefV8PropertyAttribute.None);
			if (info.DefaultDeviceId != null)
			{
				obj.SetValue("defaultDeviceId", CefV8Value.CreateString(info.DefaultDeviceId), CefV8PropertyAttribute.None);
			}
			return obj;
		};
	}

	public CefV8Value GetVolume(CefV8Value obj, CefV8Value[] arguments)
	{
		return ExecutePromise(async (ct) =>
		{
			var staAudioThread = SharedResources.GetAudioThread();
			if (staAudioThread == null)
			{
				// Unlike the setters, a missing audio thread throws here instead of completing
				// quietly.
				throw new InvalidOperationException("Audio thread not available");
			}

			var info = await staAudioThread.RunAsync(mgr => mgr.GetVolume());
			return BuildVolumeV8(info);
		});
	}

	public CefV8Value SetVolume(CefV8Value obj, CefV8Value[] arguments)
	{
		double? level = null;
		bool? muted = null;
		if (arguments.Length > 0 && arguments[0].IsObject)
		{
			level = arguments[0].GetDoubleProperty("level");
			// "muted" takes precedence; "isMuted" is read only when "muted" is absent or not a
			// boolean.
			muted = arguments[0].GetBoolProperty("muted") ?? arguments[0].GetBoolProperty("isMuted");
		}

		return ExecutePromise(async (ct) =>
		{
			var staAudioThread = SharedResources.GetAudioThread();
			if (staAudioThread == null)
			{
				throw new InvalidOperationException("Audio thread not available");
			}

			VolumeInfo info;
			// Without a level, nothing is changed and muted is ignored. With a level but no muted,
			// false is passed, so {level: 0.5} calls SetVolume(0.5, false) and unmutes.
			if (level == null)
			{
				info = await staAudioThread.RunAsync(mgr => mgr.GetVolume());
			}
			else
			{
				info = await staAudioThread.RunAsync(mgr => mgr.SetVolume(level.Value, muted ?? false));
			}
			return BuildVolumeV8(info);
		});
	}

	private void OnVolumeChanged(VolumeInfo info)
	{
		// Checked again inside the task, because disposal can happen between posting the task and
		// running it.
		if (IsDisposed)
		{
			return;
		}

		PostRenderTask(messageContext =>
		{
			if (IsDisposed)
			{
				return;
			}

			var newValue = Interlocked.Increment(ref _volumeChangedCounter);
			// The bridge properties are set before the callback runs, so the callback reads the
			// new values. A null default id leaves any earlier defaultDeviceId in place.
			bridge.SetValue("volumeChangedCounter", CefV8Value.CreateInt(newValue), CefV8PropertyAttribute.ReadOnly);
			bridge.SetValue("volumeLevel", CefV8Value.CreateDouble(info.Level), CefV8PropertyAttribute.None);
			bridge.SetValue("volumeMuted", CefV8Value.CreateBool(info.IsMuted), CefV8PropertyAttribute.None);
			if (info.DefaultDeviceId != null)
			{
				bridge.SetValue("defaultDeviceId", CefV8Value.CreateString(info.DefaultDeviceId), CefV8PropertyAttribute.None);
			}

			// Looked up on each event, so script can install or replace the handler at any time.
			// It is called with no receiver and no arguments.
			var onVolumeChanged = bridge.GetFunctionProperty("onVolumeChanged");
			onVolumeChanged?.ExecuteFunctionWithContext(messageContext, null, null);
		});
	}

	public CefV8Value StartPairBTDevices(CefV8Value obj, CefV8Value[] arguments)
	{
		// Runs in the background and returns null at once. Every exception inside is swallowed.
		_ = Task.Run(async () =>
		{
			try
			{
				var selector = BluetoothDevice.GetDeviceSelector();
				var deviceInformations = await DeviceInformation.FindAllAsync(selector);
				var deviceInfoArray = deviceInformations.ToArray();
				foreach (var deviceInfo in deviceInfoArray)
				{
					var bluetoothDevice = await BluetoothDevice.FromIdAsync(deviceInfo.Id);
					// Only disconnected devices are handled. One helper process is launched per
					// device, with "connect" and the device name; if the executable is missing,
					// that device is skipped.
					if (bluetoothDevice.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
					{
						var exePath = pathFormatter.FormatPath("ToothTray.exe");
						if (File.Exists(exePath))
						{
							var startInfo = new ProcessStartInfo(exePath) { CreateNoWindow = true, UseShellExecute = false };
							startInfo.ArgumentList.Add("connect");
							startInfo.ArgumentList.Add(bluetoothDevice.Name ?? string.Empty);
							// Only the process handle is released; the helper is not awaited.
							Process.Start(startInfo)?.Dispose();
						}
					}
				}
			}
			catch (Exception)
			{
			}
		});
		return null;
	}

	protected override void Dispose(bool disposing)
	{
		if (_changedHandler != null)
		{
			// The thread is fetched again here. If its manager is gone by now, no unsubscribe
			// happens.
			var mgr = SharedResources.GetAudioThread()?.Manager;
			if (mgr != null)
			{
				mgr.Changed -= _changedHandler;
			}
		}
		base.Dispose(disposing);
	}

	/// <summary>
	/// Carries enumeration results from the async work to the V8 conversion step.
	/// </summary>
	private struct AudioDevice
	{
		public string ID;
		public string FriendlyName;
		public string DeviceFriendlyName;
		public bool IsDefault;
	}
}
