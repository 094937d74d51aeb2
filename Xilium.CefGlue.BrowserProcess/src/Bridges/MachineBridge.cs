/*
 * Exposes a "machine" object to the page's JavaScript with device identifiers, MAC addresses, the
 * install mode and a media-device change counter. It also provides functions for reboot state,
 * pending Windows updates, a local security inventory, hardware details and an immediate restart.
 * The constructor builds the object, registers the functions, starts a one-second timer that
 * samples CPU load and free memory, and starts three DeviceWatchers whose add and remove events
 * bump the counter and call back into the page. Hardware details come from a process-wide snapshot
 * guarded by a lock and refreshed in the background once it is older than 30 seconds. Slow COM and
 * WMI reads run on STA threads. The update search and the security read go through single-flight
 * runners and are handed back as promises.
 */
using System.Reflection.Metadata;
using System.Runtime.CompilerServices;
using System.Transactions;
using System.Text.Json;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Xilium.CefGlue.Common.Shared;
using Xilium.CefGlue.Common.Shared.Helpers;

namespace Xilium.CefGlue.BrowserProcess.Bridges;

/// <summary>
/// Dispose must run to stop the timer and the three watchers; otherwise they keep raising callbacks
/// that read and write this bridge's fields.
/// </summary>
public class MachineBridge : BaseBridge
{
    /// <summary>
    /// The V8 object handed out by the handler. Every property set here and the
    /// onMediaDevicesChanged lookup go through it.
    /// </summary>
    private readonly CefV8Value bridge;
    private readonly IPathFormatter pathFormatter;
    private readonly V8Handler handler;
    private readonly System.Timers.Timer timer;
    private readonly DeviceWatcher watcherAudioDevices;
    private readonly DeviceWatcher watcherAudioOutputDevices;
    private readonly DeviceWatcher watcherVideoDevices;
    /// <summary>
    /// Latest CPU load percentage and free physical memory in megabytes. They are written with
    /// Volatile.Write on the timer's STA thread and read with Volatile.Read in GetHardwareInfo.
    /// Both stay at 0 until a first sample succeeds.
    /// </summary>
    private float cpu;
    private float memory;
    /// <summary>
    /// Each flag turns true once its watcher finishes its initial enumeration. Until all three are
    /// set, DevicesUpdate ignores events, because a watcher reports every device already present as
    /// Added before it completes enumeration.
    /// </summary>
    private bool firstAudioDevicesEnumCompleted;
    private bool firstAudioOutputEnumCompleted;
    private bool firstVideoDevicesEnumCompleted;
    /// <summary>
    /// Mirrored into the JavaScript property of the same name. It starts at 0 and is incremented
    /// only inside the render task posted by DevicesUpdate.
    /// </summary>
    private int mediaDevicesChangedCounter = 0;
    /// <summary>
    /// A snapshot older than this is still returned to the caller, but it also starts a background
    /// refresh.
    /// </summary>
    private static readonly TimeSpan HardwareSnapshotMaxAge = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The lock and the snapshot fields are static, so every bridge in the process shares one
    /// snapshot and at most one refresh task at a time.
    /// </summary>
    private static readonly object hardwareSnapshotLock = new();
    private static HardwareSnapshot? hardwareSnapshot;
    /// <summary>
    /// The refresh task in flight, or a completed one until the next refresh call clears it.
    /// </summary>
    private static Task? hardwareSnapshotRefresh;

    /// <summary>
    /// Order matters here. The handler must exist before its Bridge is read, and pathFormatter must
    /// be assigned before GetMachineId runs, because GetMachineId uses it to locate the settings
    /// and install files.
    /// </summary>
    public MachineBridge(CefFrame frame, CefV8Value parentBridge, IPathFormatter pathFormatter) : base(frame)
    {
        handler = new V8Handler(parentBridge, "machine");
        bridge = handler.Bridge;
        this.pathFormatter = pathFormatter;
        // Each MAC string becomes one element of a JavaScript array at the same index.
        var macs = GetMacs();
        var array = CefV8Value.CreateArray(macs.Length);
        for (int i = 0; i < macs.Length; i++)
        {
            array.SetValue(i, CefV8Value.CreateString(macs[i]));
        }
        // A device ID given on the command line overrides the computed one. For example,
        // --lv-deviceid=abc makes id1 "abc"; without the switch, id1 is the Base64 of
        // GetMachineId's bytes.
        string? id1 = ParseArgs("--lv-deviceid=", Environment.CommandLine);
        string? id2 = ParseArgs("--lv-deviceid2=", Environment.CommandLine);
        // A 16-byte GUID encodes to 24 Base64 characters, while a 20-byte SHA-1 hash from the
        // hardware path encodes to 28.
        bridge.SetValue("id1", CefV8Value.CreateString(id1 ?? Convert.ToBase64String(GetMachineId())), CefV8PropertyAttribute.None);
        bridge.SetValue("id2", CefV8Value.CreateString(id2 ?? Convert.ToBase64String(GetMachineId2())), CefV8PropertyAttribute.None);
        bridge.SetValue("macs", array, CefV8PropertyAttribute.None);
        // Initial counter value; DevicesUpdate later replaces this property with each new count.
        bridge.SetValue("mediaDevicesChangedCounter", CefV8Value.CreateInt(mediaDevicesChangedCounter), CefV8PropertyAttribute.None);

        handler.RegisterJsFunction(GetRebootPending, "GetRebootPending");
        handler.RegisterJsFunction(GetPendingSecurityUpdates, "GetPendingSecurityUpdates");
        handler.RegisterJsFunction(GetSecurityPosture, "GetSecurityPosture");
        handler.RegisterJsFunction(RestartWindows, "RestartWindows");
        handler.RegisterJsFunction(GetHardwareInfo, "GetHardwareInfo");
        // Started here so a first GetHardwareInfo call can find a snapshot ready instead of
        // blocking on WMI. The returned task is not awaited.
        RefreshHardwareSnapshotInBackground();
        handler.RegisterJsFunction(GetUserMode, "GetUserMode");
        // Set once at construction and marked ReadOnly, so page script cannot overwrite it.
        bridge.SetValue("userMode", CefV8Value.CreateString(DetectUserMode()), CefV8PropertyAttribute.ReadOnly);

        // Fires every 1000 ms on a thread-pool thread and keeps repeating because AutoReset is
        // true; Dispose disposes it.
        timer = new(1000);
        timer.Elapsed += OnTimedEvent;
        timer.AutoReset = true;
        timer.Enabled = true;

        // The three watchers cover audio capture, audio render and video capture. InitWatchers
        // attaches all handlers before starting them.
        watcherAudioDevices = DeviceInformation.CreateWatcher(DeviceClass.AudioCapture);
        watcherAudioOutputDevices = DeviceInformation.CreateWatcher(DeviceClass.AudioRender);
        watcherVideoDevices = DeviceInformation.CreateWatcher(DeviceClass.VideoCapture);
        InitWatchers();
    }

    /// <summary>
    /// Each EnumerationCompleted handler is declared as null first so the lambda can refer to its
    /// own variable and unsubscribe itself after the first completion.
    /// </summary>
    private void InitWatchers()
    {
        // Devices WatcherAudioCapture
        TypedEventHandler<DeviceWatcher, object> onAudioEnumCompleted = null;
        onAudioEnumCompleted = (s, a) =>
        {
            firstAudioDevicesEnumCompleted = true;
            watcherAudioDevices.EnumerationCompleted -= onAudioEnumCompleted;
        };

        // Devices AudioRender/Output
        TypedEventHandler<DeviceWatcher, object> onAudioOutputEnumCompleted = null;
        onAudioOutputEnumCompleted = (s, a) =>
        {
            firstAudioOutputEnumCompleted = true;
            watcherAudioOutputDevices.EnumerationCompleted -= onAudioOutputEnumCompleted;
        };

        // Devices Video
        TypedEventHandler<DeviceWatcher, object> onVideoEnumCompleted = null;
        onVideoEnumCompleted = (s, a) =>
        {
            firstVideoDevicesEnumCompleted = true;
            watcherVideoDevices.EnumerationCompleted -= onVideoEnumCompleted;
        };

        // Subscriptions must be in place before Start, since enumeration begins as soon as a
        // watcher starts and an early completion would otherwise be missed.
        watcherAudioDevices.EnumerationCompleted += onAudioEnumCompleted;
        watcherAudioOutputDevices.EnumerationCompleted += onAudioOutputEnumCompleted;
        watcherVideoDevices.EnumerationCompleted += onVideoEnumCompleted;

        // Added and Removed from all three watchers funnel into DevicesUpdate. Updated is not
        // subscribed, so a property change on an existing device does not count.
        watcherAudioDevices.Added += (s, a) => DevicesUpdate();
        watcherAudioDevices.Removed += (s, a) => DevicesUpdate();
        watcherAudioOutputDevices.Added += (s, a) => DevicesUpdate();
        watcherAudioOutputDevices.Removed += (s, a) => DevicesUpdate();
        watcherVideoDevices.Added += (s, a) => DevicesUpdate();
        watcherVideoDevices.Removed += (s, a) => DevicesUpdate();

        watcherAudioDevices.Start();
        watcherAudioOutputDevices.Start();
        watcherVideoDevices.Start();
    }

    /// <summary>
    /// Each qualifying event posts its own render task. Two events in quick succession therefore
    /// raise the counter by two and call onMediaDevicesChanged twice.
    /// </summary>
    private void DevicesUpdate()
    {
        if (firstAudioDevicesEnumCompleted && firstAudioOutputEnumCompleted && firstVideoDevicesEnumCompleted)
        {
            // The V8 work is posted to the renderer because watcher events arrive on other
            // threads, where CEF V8 values cannot be used.
            PostRenderTask(messageContext =>
            {
                // The counter is incremented inside the render task, so the JavaScript value and
                // the field change together on the renderer thread.
                bridge.SetValue("mediaDevicesChangedCounter", CefV8Value.CreateInt(++mediaDevicesChangedCounter), CefV8PropertyAttribute.None);
                // The page opts in by assigning a function to onMediaDevicesChanged on this
                // object. If none is set, only the counter changes; the function is called with no
                // arguments.
                var onMediaDevicesChangedFn = bridge.GetFunctionProperty("onMediaDevicesChanged");
                if (onMediaDevicesChangedFn != null)
                {
                    onMediaDevicesChangedFn.ExecuteFunctionWithContext(messageContext, null, null);
                }
            }, 0);
        }
    }

    /// <summary>
    /// Each tick takes only the first row of each query. A null value or a WMI error leaves the
    /// previous sample in place.
    /// </summary>
    private void OnTimedEvent(object? sender, System.Timers.ElapsedEventArgs e)
    {
        try
        {
            // Management objects own COM references through RCWs. On .NET 10/CefGlue this
            // can end up finalizing from the timer ThreadPool thread and trip the CoreCLR
            // COM usage-thread debug assert. Run the whole COM-facing block on one STA thread.
            StaThreadHelper.RunOnStaThread(() =>
            {
                try
                {
                    using var searcher = new System.Management.ManagementObjectSearcher("SELECT LoadPercentage FROM Win32_Processor");
                    foreach (var item in searcher.Get())
                    {
                        var value = item["LoadPercentage"];
                        if (value is null) break;
                        // LoadPercentage is a 0 to 100 value taken from the first processor row
                        // only.
                        Volatile.Write(ref cpu, Convert.ToSingle(value));
                        break;
                    }
                }
                catch
                {
                    // Keep the previous CPU sample when WMI is temporarily unavailable.
                }

                try
                {
                    using var searcher = new System.Management.ManagementObjectSearcher("SELECT FreePhysicalMemory FROM Win32_OperatingSystem");
                    foreach (var item in searcher.Get())
                    {
                        var value = item["FreePhysicalMemory"];
                        if (value is null) break;
                        // FreePhysicalMemory is reported in kilobytes, so dividing by 1024 gives
                        // megabytes; for example, 8388608 becomes 8192.
                        Volatile.Write(ref memory, Convert.ToSingle(value) / 1024);
                        break;
                    }
                }
                catch
                {
                    // Keep the previous memory sample when WMI is temporarily unavailable.
                }
            });
        }
        catch
        {
            // Telemetry refresh must never throw into the Timer ThreadPool callback.
        }
    }

    /// <summary>
    /// Disposing the timer and stopping the watchers ends the background callbacks that sample
    /// telemetry and post device-change tasks for this bridge.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        timer.Dispose();
        watcherAudioDevices.Stop();
        watcherAudioOutputDevices.Stop();
        watcherVideoDevices.Stop();
    }


    #region GetRebootPending
    /// <summary>
    /// Returns a plain JavaScript boolean synchronously. Registry errors are not caught here,
    /// unlike in SafeIsRebootPending.
    /// </summary>
    public CefV8Value? GetRebootPending(CefV8Value obj, CefV8Value[] arguments)
    {
        return CefV8Value.CreateBool(IsRebootPending());
    }

    /// <summary>
    /// A reboot counts as pending when any of three markers exists: the Windows Update
    /// RebootRequired key, the servicing RebootPending key, or a non-empty
    /// PendingFileRenameOperations value. For example, no keys but one queued rename gives true.
    /// </summary>
    private static bool IsRebootPending()
    {
        using var autoUpdateRebootKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
        using var servicingRebootKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
        using var sessionManagerKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager");
        // A missing key or value becomes an empty array; the cast expects a multi-string registry
        // value.
        string[] pendingFileRenameOperations = (string[])(sessionManagerKey?.GetValue("PendingFileRenameOperations") ?? new string[0]);

        return autoUpdateRebootKey != null || servicingRebootKey != null || pendingFileRenameOperations.Length > 0;
    }
    #endregion

    #region GetPendingSecurityUpdates (bounded Windows Update Agent query)

    /// <summary>
    /// Passed to the single-flight runner as the limit for one update search.
    /// </summary>
    private static readonly TimeSpan PendingUpdatesSearchTimeout = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Selects software updates that are neither installed nor hidden; the Type clause leaves
    /// drivers out.
    /// </summary>
    private const string PendingUpdatesCriteria = "IsInstalled=0 and IsHidden=0 and Type='Software'";

    /// <summary>
    /// Static, so concurrent callers from every bridge in the process share one runner. Its status
    /// messages go to the console with a prefix.
    /// </summary>
    private static readonly SingleFlightSearch<WindowsUpdatesReport> PendingUpdatesSearch =
        new(onStatus: message => Console.WriteLine("[WindowsUpdates] " + message));

    // WUA is a COM API with a synchronous IUpdateSearcher::Search call and no
    // cancellation or timeout. The CEF callback therefore resolves with a report rather
    // than rejecting on errors.
    public CefV8Value GetPendingSecurityUpdates(CefV8Value obj, CefV8Value[] arguments)
    {
        // startedAt is taken before Run, so a failure report's duration covers the whole wait this
        // caller saw.
        return ExecutePromise(async ct =>
        {
            var startedAt = Stopwatch.StartNew();
            // After the search itself come two callbacks: one builds a failure report from an
            // error code, the other from an exception. Both read the reboot flag through
            // SafeIsRebootPending, so building a failure report cannot throw in turn.
            var report = await PendingUpdatesSearch.Run(
                () => SearchPendingUpdates(),
                PendingUpdatesSearchTimeout,
                errorCode => WindowsUpdatesReports.FromFailure(
                    errorCode, DateTime.UtcNow, startedAt.Elapsed, SafeIsRebootPending()),
                ex => WindowsUpdatesReports.FromFailure(
                    WindowsUpdatesReports.ErrorCodeOf(ex), DateTime.UtcNow, startedAt.Elapsed, SafeIsRebootPending()));
            // A delegate is returned rather than a V8 value, so the V8 objects are built only when
            // that delegate is invoked.
            return (Func<CefV8Value?>)(() => ToV8(report));
        });
    }

    /// <summary>
    /// Reboot state is secondary in update reports, so a registry failure gives false instead of
    /// failing the whole report.
    /// </summary>
    private static bool SafeIsRebootPending()
    {
        try { return IsRebootPending(); }
        catch { return false; }
    }

    /// <summary>
    /// The Windows Update Agent read runs on an STA thread. The duration and reboot flag are taken
    /// after it returns, so the duration includes the search.
    /// </summary>
    private static WindowsUpdatesReport SearchPendingUpdates()
    {
        var startedAt = Stopwatch.StartNew();
        var rawUpdates = StaThreadHelper.RunOnStaThread(ReadPendingUpdatesFromWindowsUpdateAgent, true);

        return WindowsUpdatesReports.FromSearch(
            rawUpdates, DateTime.UtcNow, startedAt.Elapsed, SafeIsRebootPending());
    }

    // The WUA COM objects are driven through the dynamic binder and released explicitly
    // on every path, also when a search returns after the timeout.
    private static List<RawWindowsUpdate> ReadPendingUpdatesFromWindowsUpdateAgent()
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Windows Update Agent");
        }

        // throwOnError makes a missing Microsoft.Update.Session registration throw here, before
        // any COM object exists that would need releasing.
        var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session", throwOnError: true)!;
        // All four references start as null so the finally block can release whichever ones were
        // created before a failure.
        dynamic? session = null;
        dynamic? searcher = null;
        dynamic? result = null;
        dynamic? updates = null;

        try
        {
            session = Activator.CreateInstance(sessionType)!;
            session.ClientApplicationID = "braroNo";

            searcher = session.CreateUpdateSearcher();
            // Search blocks until the agent finishes and nothing in this method bounds it; the
            // time limit is applied by the caller's runner.
            result = searcher.Search(PendingUpdatesCriteria);

            var resultCode = (int)result.ResultCode;
            updates = result.Updates;
            var totalCount = (int)updates.Count;
            // For example, code 2 with zero updates returns an empty list, and code 3 with five
            // updates returns those five. Code 3 with zero updates, or any other code, throws with
            // the code and the count.
            if (resultCode != 2 &&
                (resultCode != 3 || totalCount == 0))
            {
                // Succeeded (2) is accepted. Succeeded with errors (3) is accepted as a
                // partial read only when it returned updates.
                throw new WindowsUpdateSearchResultException(resultCode, totalCount);
            }

            // Capacity is preset to the reported count, since every index from 0 to totalCount-1
            // is read.
            var items = new List<RawWindowsUpdate>(totalCount);
            for (int index = 0; index < totalCount; index++)
            {
                dynamic? update = null;
                try
                {
                    // Each item is released in its own finally, so a failure on one update still
                    // releases it before the exception leaves the loop.
                    update = updates[index];
                    // ReadUpdate is called with a dynamic argument, which makes its result dynamic
                    // as well, so it is cast back to RawWindowsUpdate.
                    items.Add((RawWindowsUpdate)ReadUpdate(update));
                }
                finally
                {
                    Release(update);
                }
            }
            return items;
        }
        finally
        {
            // Released in reverse order of creation; Release skips null references.
            Release(updates);
            Release(result);
            Release(searcher);
            Release(session);
        }
    }

    /// <summary>
    /// Every property is read on its own, so one unreadable property leaves that field null, false
    /// or empty instead of dropping the whole update.
    /// </summary>
    private static RawWindowsUpdate ReadUpdate(dynamic update)
    {
        string? updateId = null;
        dynamic? identity = null;

        try
        {
            identity = update.Identity;
            updateId = (string?)identity.UpdateID;
        }
        catch
        {
            // Identity unavailable; the update is reported without an identifier.
            updateId = null;
        }
        finally
        {
            // identity is released even when reading UpdateID fails.
            Release(identity);
        }

        string? title = TryRead(() => (string?)update.Title);
        string? msrcSeverity = TryRead(() => (string?)update.MsrcSeverity);
        // The value is cast to DateTime and then widened to DateTime?, so a failed read becomes
        // null rather than DateTime.MinValue.
        DateTime? releasedAt = TryRead<DateTime?>(() => (DateTime)update.LastDeploymentChangeTime);
        // A failed read gives default(bool), so an unreadable download flag is reported as false.
        bool isDownloaded = TryRead(() => (bool)update.IsDownloaded);

        // ReadStrings and ReadCategories release the collection they are given. A read that throws
        // falls back to an empty list.
        var kbIds = TryRead<List<string>>(() => ReadStrings(update.KBArticleIDs)) ?? new List<string>();
        var cveIds = TryRead<List<string>>(() => ReadStrings(update.CveIDs)) ?? new List<string>();
        var categories = TryRead<List<RawWindowsUpdateCategory>>(() => ReadCategories(update.Categories)) ?? new List<RawWindowsUpdateCategory>();

        return new RawWindowsUpdate(updateId, title, kbIds, categories, msrcSeverity, cveIds, releasedAt, isDownloaded);
    }

    /// <summary>
    /// Non-string entries are skipped, so the result can be shorter than Count; for example,
    /// entries "a", null, "b" give ["a","b"]. The collection is released whether the method returns
    /// or throws.
    /// </summary>
    private static List<string> ReadStrings(dynamic? collection)
    {
        var values = new List<string>();
        if (collection is null)
        {
            return values;
        }

        try
        {
            int count = (int)collection.Count;
            for (int index = 0; index < count; index++)
            {
                if (collection[index] is string value)
                {
                    values.Add(value);
                }
            }

            return values;
        }
        finally
        {
            Release(collection);
        }
    }

    /// <summary>
    /// Each category is released after its three fields are read. A category whose fields cannot be
    /// read is still added, with null values.
    /// </summary>
    private static List<RawWindowsUpdateCategory> ReadCategories(dynamic? collection)
    {
        var categories = new List<RawWindowsUpdateCategory>();
        if (collection is null)
        {
            return categories;
        }

        try
        {
            int count = (int)collection.Count;
            for (int index = 0; index < count; index++)
            {
                dynamic? category = null;
                try
                {
                    category = collection[index];
                    categories.Add(new RawWindowsUpdateCategory(
                        TryRead(() => (string?)category.CategoryID),
                        TryRead(() => (string?)category.Name),
                        TryRead(() => (string?)category.Type)));
                }
                finally
                {
                    Release(category);
                }
            }

            return categories;
        }
        finally
        {
            Release(collection);
        }
    }

    /// <summary>
    /// Swallows any exception and returns default(T): null for reference and nullable types, false
    /// or zero for plain value types.
    /// </summary>
    private static T? TryRead<T>(Func<T> read)
    {
        try
        {
            return read();
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// FinalReleaseComObject drops every reference the runtime wrapper holds, so each object is
    /// released only after its last use. Null and non-COM values are ignored.
    /// </summary>
    private static void Release(object? comObject)
    {
        try
        {
            if (OperatingSystem.IsWindows() && comObject is not null && Marshal.IsComObject(comObject))
            {
                Marshal.FinalReleaseComObject(comObject);
            }
        }
        catch
        {
            // Release must never throw into the renderer.
        }
    }

    /// <summary>
    /// errorCode, msrcSeverity, releasedAt and category name are omitted when null, so JavaScript
    /// sees them as undefined; every other field is always set.
    /// </summary>
    private static CefV8Value ToV8(WindowsUpdatesReport report)
    {
        var result = CefV8Value.CreateObject();
        result.SetValue("outcome", CefV8Value.CreateString(report.Outcome), CefV8PropertyAttribute.None);
        if (report.ErrorCode is not null)
        {
            result.SetValue("errorCode", CefV8Value.CreateString(report.ErrorCode), CefV8PropertyAttribute.None);
        }
        result.SetValue("checkedAt", CefV8Value.CreateString(report.CheckedAt), CefV8PropertyAttribute.None);
        result.SetValue("durationMs", CefV8Value.CreateDouble(report.DurationMs), CefV8PropertyAttribute.None);
        result.SetValue("rebootRequired", CefV8Value.CreateBool(report.RebootRequired), CefV8PropertyAttribute.None);

        // The array length equals the update count, and each update keeps its index from the
        // report.
        var updates = CefV8Value.CreateArray(report.Updates.Count);
        for (int index = 0; index < report.Updates.Count; index++)
        {
            var update = report.Updates[index];
            var item = CefV8Value.CreateObject();
            item.SetValue("updateId", CefV8Value.CreateString(update.UpdateId), CefV8PropertyAttribute.None);
            item.SetValue("title", CefV8Value.CreateString(update.Title), CefV8PropertyAttribute.None);
            item.SetValue("kbIds", ToV8(update.KbIds), CefV8PropertyAttribute.None);

            var categories = CefV8Value.CreateArray(update.Categories.Count);
            for (int categoryIndex = 0; categoryIndex < update.Categories.Count; categoryIndex++)
            {
                var category = update.Categories[categoryIndex];
                var categoryValue = CefV8Value.CreateObject();
                categoryValue.SetValue("id", CefV8Value.CreateString(category.Id), CefV8PropertyAttribute.None);
                if (category.Name is not null)
                {
                    categoryValue.SetValue("name", CefV8Value.CreateString(category.Name), CefV8PropertyAttribute.None);
                }
                categoryValue.SetValue("type", CefV8Value.CreateString(category.Type), CefV8PropertyAttribute.None);
                categories.SetValue(categoryIndex, categoryValue);
            }

            item.SetValue("categories", categories, CefV8PropertyAttribute.None);
            if (update.MsrcSeverity is not null)
            {
                item.SetValue("msrcSeverity", CefV8Value.CreateString(update.MsrcSeverity), CefV8PropertyAttribute.None);
            }
            item.SetValue("cveIds", ToV8(update.CveIds), CefV8PropertyAttribute.None);
            if (update.ReleasedAt is not null)
            {
                item.SetValue("releasedAt", CefV8Value.CreateString(update.ReleasedAt), CefV8PropertyAttribute.None);
            }
            item.SetValue("isDownloaded", CefV8Value.CreateBool(update.IsDownloaded), CefV8PropertyAttribute.None);

            updates.SetValue(index, item);
        }

        result.SetValue("updates", updates, CefV8PropertyAttribute.None);
        return result;
    }

    /// <summary>
    /// Copies the strings into a JavaScript array in order; an empty list gives an empty array.
    /// </summary>
    private static CefV8Value ToV8(IReadOnlyList<string> values)
    {
        var array = CefV8Value.CreateArray(values.Count);
        for (int index = 0; index < values.Count; index++)
        {
            array.SetValue(index, CefV8Value.CreateString(values[index]));
        }

        return array;
    }
    #endregion

    #region GetSecurityPosture (read-only local protection inventory)

    /// <summary>
    /// Passed to the runner as the limit for one posture read.
    /// </summary>
    private static readonly TimeSpan SecurityPostureTimeout = TimeSpan.FromMinutes(1);

    /// <summary>
    /// A runner separate from the update search, so a slow update search does not hold up a posture
    /// read.
    /// </summary>
    private static readonly SingleFlightSearch<SecurityPostureReport> SecurityPostureRead =
        new(onStatus: message => Console.WriteLine("[SecurityPosture] " + message));

    // Read-only inventory that JavaScript cannot make: OS build, Defender status, the
    // antivirus products registered with Windows Security Center, the Windows Firewall
    // profile state, and BitLocker on the system drive. Rejects when the read times out
    // or fails. Every finding is read independently, so one failed query reports its own
    // outcome without affecting its neighbours.
    public CefV8Value GetSecurityPosture(CefV8Value obj, CefV8Value[] arguments)
    {
        // Both failure callbacks return null, and that null is turned into a TimeoutException
        // below. That is how a timeout or a thrown read becomes a rejected promise.
        return ExecutePromise(async ct =>
        {
            var report = await SecurityPostureRead.Run(
                () => ReadSecurityPosture(),
                SecurityPostureTimeout,
                _ => null,
                _ => null);
            if (report is null)
            {
                throw new TimeoutException("security posture read timed out or failed");
            }

            return (Func<CefV8Value?>)(() => ToV8(report));
        });
    }

    /// <summary>
    /// checkedAt is captured once at the start, so all sections share one timestamp, while
    /// durationMs covers all five reads.
    /// </summary>
    private static SecurityPostureReport ReadSecurityPosture()
    {
        var startedAt = Stopwatch.StartNew();
        var checkedAt = DateTime.UtcNow;

        // The first three sections run on the calling thread. ReadSection catches each failure and
        // turns it into that section's own failure value.
        var os = ReadSection(ReadOsPosture, SecurityPostures.OsFailure);
        var defender = ReadSection(ReadDefenderPosture, SecurityPostures.DefenderFailure);
        var products = ReadSection(ReadAntivirusProducts, SecurityPostures.AntivirusProductsFailure);

        // HNetCfg.FwPolicy2 is created and read on an STA thread.
        var firewall = StaThreadHelper.RunOnStaThread(() => ReadSection(ReadFirewallPosture, SecurityPostures.FirewallFailure), true);
        // The Shell objects are created and read on one STA thread.
        var bitLocker = StaThreadHelper.RunOnStaThread(() => ReadSection(ReadBitLockerPosture, SecurityPostures.BitLockerFailure), true);

        // The sections are read one after another, so the total duration is the sum of the five
        // reads.
        return new SecurityPostureReport(
            SecurityPostures.FormatUtc(checkedAt),
            SecurityPostures.DurationMs(startedAt.Elapsed),
            os,
            defender,
            products,
            firewall,
            bitLocker);
    }

    // A failure in one query (missing key, denied WMI class, absent BitLocker feature)
    // must stay observable: the reason goes to the console, the renderer gets the
    // finding's own failure result.
    private static T ReadSection<T>(Func<T> read, Func<int, T> onFailure)
    {
        // Both catch paths, a thrown exception and a failed query, end in the same onFailure
        // mapping; nothing is rethrown.
        try
        {
            return read();
        }
        catch (Exception ex)
        {
            // InvokeMember and the dynamic binder can wrap COM errors in
            // TargetInvocationException, possibly nested, so the loop peels them off to reach the
            // real cause.
            while (ex is System.Reflection.TargetInvocationException && ex.InnerException is not null)
            {
                ex = ex.InnerException;
            }

            // WMI failures carry their status in ManagementException.ErrorCode and other
            // exceptions carry it in HResult. The same code goes to the console and to onFailure.
            var code = ex is System.Management.ManagementException management
                ? (int)management.ErrorCode
                : ex.HResult;

            Console.WriteLine($"[SecurityPosture] {typeof(T).Name} read failed: {WindowsUpdatesReports.FormatHResult(code)} {ex.Message}");
            return onFailure(code);
        }
    }

    /// <summary>
    /// A missing CurrentVersion key throws, and ReadSection turns that into the OS failure result.
    /// Missing values pass through as null, and UBR is passed as the raw registry object.
    /// </summary>
    private static OsPosture ReadOsPosture()
    {
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion")
            ?? throw new IOException("CurrentVersion key missing");

        return SecurityPostures.Os(
            key.GetValue("CurrentBuild") as string,
            key.GetValue("UBR"),
            key.GetValue("DisplayVersion") as string,
            key.GetValue("EditionID") as string,
            key.GetValue("CompositionEditionID") as string,
            key.GetValue("InstallationType") as string);
    }

    private static DefenderPosture ReadDefenderPosture()
    {
        using var searcher = new System.Management.ManagementObjectSearcher(
            @"root\Microsoft\Windows\Defender",
            "SELECT AMServiceEnabled, AntivirusEnabled, RealTimeProtectionEnabled, AMRunningMode, AntivirusSignatureLastUpdated, AMProductVersion FROM MSFT_MpComputerStatus");

        // Only the first MSFT_MpComputerStatus instance is used. With no instance at all, the
        // Defender section reports absence rather than failure.
        foreach (System.Management.ManagementObject item in searcher.Get())
        {
            using (item)
            {
                DateTime? signaturesUpdatedAt = null;
                // AntivirusSignatureLastUpdated is a CIM datetime string; an unparsable one leaves
                // the timestamp null instead of failing the section. The as casts below likewise
                // turn missing or differently typed values into null.
                if (item["AntivirusSignatureLastUpdated"] is string cimDate && cimDate.Length > 0)
                {
                    signaturesUpdatedAt = TryRead(() => System.Management.ManagementDateTimeConverter.ToDateTime(cimDate).ToUniversalTime());
                }

                return SecurityPostures.Defender(
                    item["AMServiceEnabled"] as bool?,
                    item["AntivirusEnabled"] as bool?,
                    item["RealTimeProtectionEnabled"] as bool?,
                    item["AMRunningMode"] as string,
                    signaturesUpdatedAt,
                    item["AMProductVersion"] as string);
            }
        }

        return SecurityPostures.DefenderAbsent();
    }

    // Every antivirus product registered with Windows Security Center, each with its own
    // productState.
    private static AntivirusProductsPosture ReadAntivirusProducts()
    {
        // An empty query result gives an empty product list rather than a failure.
        using var searcher = new System.Management.ManagementObjectSearcher(
            @"root\SecurityCenter2",
            "SELECT displayName, productState FROM AntiVirusProduct");

        var products = new List<(string? Name, int? ProductState)>();
        foreach (System.Management.ManagementObject item in searcher.Get())
        {
            // The using declaration disposes each ManagementObject at the end of its iteration.
            using var registration = item;

            // productState may arrive as uint or int. A uint above int.MaxValue, such as
            // 3000000000, becomes null, as does any other type.
            int? productState = item["productState"] switch
            {
                uint value when value <= int.MaxValue => (int)value,
                int value => value,
                _ => null,
            };

            products.Add((item["displayName"] as string, productState));
        }

        return SecurityPostures.AntivirusProducts(products);
    }

    /// <summary>
    /// Members are reached through Type.InvokeMember. Each property read is wrapped in TryRead, so
    /// one failing profile shows as null while the others still report.
    /// </summary>
    private static FirewallPosture ReadFirewallPosture()
    {
        var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2", throwOnError: true)!;
        object? policy = null;

        try
        {
            policy = Activator.CreateInstance(policyType)!;

            // Profile arguments follow the firewall API's profile values: 1 is domain, 2 is
            // private, 4 is public.
            bool? profileEnabled(int profile) =>
                TryRead<bool?>(() => (bool)policyType.InvokeMember("FirewallEnabled", System.Reflection.BindingFlags.GetProperty, null, policy, new object[] { profile })!);

            // CurrentProfileTypes is a bitmask of the active profiles; for example, 6 means
            // private and public are both active.
            return SecurityPostures.Firewall(
                TryRead<int?>(() => (int)policyType.InvokeMember("CurrentProfileTypes", System.Reflection.BindingFlags.GetProperty, null, policy, null)!),
                profileEnabled(1),
                profileEnabled(2),
                profileEnabled(4));
        }
        finally
        {
            // The policy object is released whether the reads succeed or not.
            Release(policy);
        }
    }

    // BitLocker state of the system drive, read from the Shell's
    // System.Volume.BitLockerProtection extended property.
    private static BitLockerPosture ReadBitLockerPosture()
    {
        // Falls back to C: when SystemDrive is unset, and a backslash is appended to form the
        // drive's shell path.
        var systemDrive = Environment.GetEnvironmentVariable("SystemDrive") ?? "C:";
        var shellType = Type.GetTypeFromProgID("Shell.Application", throwOnError: true)!;
        dynamic? shell = null;
        dynamic? folder = null;
        dynamic? folderItem = null;

        try
        {
            shell = Activator.CreateInstance(shellType)!;
            // NameSpace returns null for a path the shell cannot resolve. That null is turned into
            // an IOException, which ReadSection maps to the BitLocker failure result.
            folder = shell.NameSpace(systemDrive + "\\")
                ?? throw new IOException("system drive not found by the shell");
            folderItem = folder.Self;
            // The raw extended property value is passed on as an object;
            // SecurityPostures.BitLocker turns it into the reported fields.
            object? extended = folderItem.ExtendedProperty("System.Volume.BitLockerProtection");

            return SecurityPostures.BitLocker(systemDrive, extended);
        }
        finally
        {
            // Released in reverse order of creation, on success and on failure.
            Release(folderItem);
            Release(folder);
            Release(shell);
        }
    }

    /// <summary>
    /// All sections share one shape: outcome plus an optional errorCode, followed by the section's
    /// own fields. Nullable fields are set only when they have a value.
    /// </summary>
    private static CefV8Value ToV8(SecurityPostureReport report)
    {
        var result = CefV8Value.CreateObject();
        result.SetValue("checkedAt", CefV8Value.CreateString(report.CheckedAt), CefV8PropertyAttribute.None);
        result.SetValue("durationMs", CefV8Value.CreateDouble(report.DurationMs), CefV8PropertyAttribute.None);

        static void SetInt(CefV8Value target, string name, int? value)
        {
            if (value is not null)
            {
                target.SetValue(name, CefV8Value.CreateInt(value.Value), CefV8PropertyAttribute.None);
            }
        }

        static void SetBool(CefV8Value target, string name, bool? value)
        {
            if (value is not null)
            {
                target.SetValue(name, CefV8Value.CreateBool(value.Value), CefV8PropertyAttribute.None);
            }
        }

        static void SetString(CefV8Value target, string name, string? value)
        {
            if (value is not null)
            {
                target.SetValue(name, CefV8Value.CreateString(value), CefV8PropertyAttribute.None);
            }
        }

        static CefV8Value NewSectionV8(string outcome, string? errorCode)
        {
            var section = CefV8Value.CreateObject();
            section.SetValue("outcome", CefV8Value.CreateString(outcome), CefV8PropertyAttribute.None);
            SetString(section, "errorCode", errorCode);
            return section;
        }

        var os = NewSectionV8(report.Os.Outcome, report.Os.ErrorCode);
        SetInt(os, "build", report.Os.Build);
        SetInt(os, "ubr", report.Os.Ubr);
        SetString(os, "displayVersion", report.Os.DisplayVersion);
        SetString(os, "editionId", report.Os.EditionId);
        SetString(os, "compositionEditionId", report.Os.CompositionEditionId);
        SetString(os, "installationType", report.Os.InstallationType);
        result.SetValue("os", os, CefV8PropertyAttribute.None);

        var defender = NewSectionV8(report.Defender.Outcome, report.Defender.ErrorCode);
        SetBool(defender, "serviceEnabled", report.Defender.ServiceEnabled);
        SetBool(defender, "antivirusEnabled", report.Defender.AntivirusEnabled);
        SetBool(defender, "realTimeProtectionEnabled", report.Defender.RealTimeProtectionEnabled);
        SetString(defender, "runningMode", report.Defender.RunningMode);
        SetString(defender, "signaturesUpdatedAt", report.Defender.SignaturesUpdatedAt);
        SetString(defender, "productVersion", report.Defender.ProductVersion);
        result.SetValue("defender", defender, CefV8PropertyAttribute.None);

        var antivirusProducts = NewSectionV8(report.AntivirusProducts.Outcome, report.AntivirusProducts.ErrorCode);
        // Each product keeps its index from the report.
        var products = CefV8Value.CreateArray(report.AntivirusProducts.Products.Count);
        for (int index = 0; index < report.AntivirusProducts.Products.Count; index++)
        {
            var product = report.AntivirusProducts.Products[index];
            var item = CefV8Value.CreateObject();
            item.SetValue("name", CefV8Value.CreateString(product.Name), CefV8PropertyAttribute.None);
            item.SetValue("productState", CefV8Value.CreateInt(product.ProductState), CefV8PropertyAttribute.None);
            products.SetValue(index, item);
        }

        antivirusProducts.SetValue("products", products, CefV8PropertyAttribute.None);
        result.SetValue("antivirusProducts", antivirusProducts, CefV8PropertyAttribute.None);

        var firewall = NewSectionV8(report.Firewall.Outcome, report.Firewall.ErrorCode);
        SetInt(firewall, "currentProfiles", report.Firewall.CurrentProfiles);
        SetBool(firewall, "domainEnabled", report.Firewall.DomainEnabled);
        SetBool(firewall, "privateEnabled", report.Firewall.PrivateEnabled);
        SetBool(firewall, "publicEnabled", report.Firewall.PublicEnabled);
        result.SetValue("firewall", firewall, CefV8PropertyAttribute.None);

        var bitLocker = NewSectionV8(report.BitLocker.Outcome, report.BitLocker.ErrorCode);
        SetString(bitLocker, "systemDrive", report.BitLocker.SystemDrive);
        SetInt(bitLocker, "protection", report.BitLocker.Protection);
        result.SetValue("bitLocker", bitLocker, CefV8PropertyAttribute.None);

        return result;
    }
    #endregion

    #region RestartWindows
    /// <summary>
    /// Starts shutdown with -r (restart) and -t 0 (no delay), then returns null without waiting for
    /// the process. If the process cannot be started, Process.Start throws out of this call.
    /// </summary>
    public CefV8Value? RestartWindows(CefV8Value obj, CefV8Value[] arguments)
    {
        System.Diagnostics.Process.Start("Shutdown", "-r -t 0");
        return null;
    }
    #endregion

    #region GetHardwareInfo
    /// <summary>
    /// Built synchronously from three sources: BIOS registry strings, the cached hardware snapshot,
    /// and the timer's last CPU and memory samples.
    /// </summary>
    public CefV8Value GetHardwareInfo(CefV8Value obj, CefV8Value[] arguments)
    {
        // If the BIOS key cannot be opened, every BIOS field is left out of the result rather than
        // set to an empty string.
        Microsoft.Win32.RegistryKey? biosKey = null;
        try
        {
            biosKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
        }
        catch (Exception)
        {

        }

        var result = CefV8Value.CreateObject();

        Action<string> setBiosValue = (valueName) =>
        {
            if (biosKey is null) return;

            try
            {
                // Once the key is open, a missing value or a non-string value is set as an empty
                // string.
                var value = biosKey?.GetValue(valueName) as string ?? "";
                result.SetValue(valueName, CefV8Value.CreateString(value), CefV8PropertyAttribute.None);
            }
            catch (Exception)
            {
                
            }
        };

        setBiosValue("BIOSVersion");
        setBiosValue("SystemManufacturer");
        setBiosValue("SystemProductName");
        setBiosValue("SystemSKU");
        setBiosValue("BaseBoardManufacturer");
        setBiosValue("BaseBoardProduct");
        setBiosValue("BaseBoardVersion");

        // Can block on the first call in the process until a snapshot has been collected; later
        // calls return the cached one.
        var snapshot = CurrentHardwareSnapshot();
        var networkAdapters = snapshot.NetworkAdapters;
        var memorySlots = snapshot.MemorySlots;
        var memoryBoards = snapshot.MemoryBoards;
        var smbiosUuid = snapshot.SmbiosUuid;
        var biosSerial = snapshot.BiosSerial;

        // Array length equals the adapter count, and indices follow the snapshot's order.
        var list = CefV8Value.CreateArray(networkAdapters.Count);

        var i = 0;
        foreach (var networkAdapter in networkAdapters)
        {
            var o = CefV8Value.CreateObject();
            var (mac, name, ip, connectionId) = networkAdapter;
            o.SetValue("MacAddress", CefV8Value.CreateString(mac), CefV8PropertyAttribute.None);
            o.SetValue("Name", CefV8Value.CreateString(name), CefV8PropertyAttribute.None);

            // Always expose IPAddresses as an array (possibly empty).
            var ipArray = ip ?? Array.Empty<string>();
            var ipList = CefV8Value.CreateArray(ipArray.Length);
            int j = 0;
            foreach (var addr in ipArray)
            {
                ipList.SetValue(j, CefV8Value.CreateString(addr));
                ++j;
            }
            o.SetValue("IPAddresses", ipList, CefV8PropertyAttribute.None);

            // NetConnectionId is left out for adapters that had no entry in the connection-name
            // map.
            if (connectionId is not null)
            {
                o.SetValue("NetConnectionId", CefV8Value.CreateString(connectionId), CefV8PropertyAttribute.None);
            }

            list.SetValue(i, o);
            ++i;
        }
        result.SetValue("NetworkInterfaces", list, CefV8PropertyAttribute.None);

        // Missing or whitespace-only identifiers are left out; kept ones are trimmed.
        if (!string.IsNullOrWhiteSpace(smbiosUuid))
        {
            result.SetValue("SmbiosUuid", CefV8Value.CreateString(smbiosUuid.Trim()), CefV8PropertyAttribute.None);
        }

        if (!string.IsNullOrWhiteSpace(biosSerial))
        {
            result.SetValue("BiosSerial", CefV8Value.CreateString(biosSerial.Trim()), CefV8PropertyAttribute.None);
        }

        try
        {
            if (memorySlots.HasValue)
            {
                result.SetValue("MemorySlots", CefV8Value.CreateInt(memorySlots.Value), CefV8PropertyAttribute.None);
            }

            var memoryBoardList = CefV8Value.CreateArray(memoryBoards.Count);

            var j = 0;
            foreach (var memoryBoard in memoryBoards)
            {
                var o = CefV8Value.CreateObject();
                var (bankLabel, serialNumber, manufacturer, smbMemoryType, clockSpeed, capacity) = memoryBoard;

                o.SetValue("BankLabel", CefV8Value.CreateString(bankLabel), CefV8PropertyAttribute.None);
                o.SetValue("SerialNumber", CefV8Value.CreateString(serialNumber), CefV8PropertyAttribute.None);
                o.SetValue("Manufacturer", CefV8Value.CreateString(manufacturer), CefV8PropertyAttribute.None);
                o.SetValue("SMBIOSMemoryType", CefV8Value.CreateString(smbMemoryType), CefV8PropertyAttribute.None);
                // Clock speed stays unsigned. Capacity goes through CreateDouble because a
                // module's byte count can exceed the int range; 8 GiB is 8589934592.
                o.SetValue("ConfiguredClockSpeed", CefV8Value.CreateUInt(clockSpeed), CefV8PropertyAttribute.None);
                o.SetValue("Capacity", CefV8Value.CreateDouble(capacity), CefV8PropertyAttribute.None);

                memoryBoardList.SetValue(j, o);
                j++;
            }
            result.SetValue("MemoryBoards", memoryBoardList, CefV8PropertyAttribute.None);
        }
        catch (Exception)
        {
            
        }

        try
        {
            // These are the last samples from the one-second timer, so they can lag by up to a
            // tick, and they read 0 before any sample succeeds.
            result.SetValue("CPUUsage", CefV8Value.CreateDouble(Volatile.Read(ref cpu)), CefV8PropertyAttribute.None);
            result.SetValue("MemoryAvailable", CefV8Value.CreateDouble(Volatile.Read(ref memory)), CefV8PropertyAttribute.None);
        }
        catch (Exception)
        {
            
        }

        return result;
    }

    /// <summary>
    /// Starts at most one refresh at a time: a running task is reused, and a finished one is
    /// cleared and replaced. The current snapshot is captured under the lock so the new one can
    /// reuse its identifiers.
    /// </summary>
    private static Task RefreshHardwareSnapshotInBackground()
    {
        lock (hardwareSnapshotLock)
        {
            if (hardwareSnapshotRefresh is { IsCompleted: true })
            {
                hardwareSnapshotRefresh = null;
            }

            var previous = hardwareSnapshot;
            // The ??= starts Task.Run only when no refresh is pending.
            hardwareSnapshotRefresh ??= Task.Run(() =>
            {
                var refreshed = CollectHardwareSnapshot(previous);

                lock (hardwareSnapshotLock)
                {
                    // The new snapshot is published under the same lock that readers use.
                    hardwareSnapshot = refreshed;
                }
            });

            return hardwareSnapshotRefresh;
        }
    }

    /// <summary>
    /// For example, a first call with no snapshot waits for a refresh. A 45-second-old snapshot is
    /// returned at once and a refresh starts. A 10-second-old one is returned without any refresh.
    /// </summary>
    private static HardwareSnapshot CurrentHardwareSnapshot()
    {
        HardwareSnapshot? snapshot;
        lock (hardwareSnapshotLock)
        {
            snapshot = hardwareSnapshot;
        }

        if (snapshot is null)
        {
            try
            {
                // Wait blocks this thread until the shared refresh finishes, even if another
                // caller started it.
                RefreshHardwareSnapshotInBackground().Wait();
            }
            catch
            {
                // CollectHardwareSnapshot catches its own WMI failures; this only guards
                // scheduling/synchronization problems while still avoiding a blank result.
            }

            lock (hardwareSnapshotLock)
            {
                snapshot = hardwareSnapshot;
            }

            // If the awaited refresh still left no snapshot, a collection runs inline, so the
            // caller always gets a snapshot object.
            return snapshot ?? CollectHardwareSnapshot(null);
        }

        if (IsStale(snapshot))
        {
            RefreshHardwareSnapshotInBackground();
        }

        return snapshot;
    }

    /// <summary>
    /// Stopwatch.GetElapsedTime turns the stored timestamp into elapsed time; anything over 30
    /// seconds counts as stale.
    /// </summary>
    private static bool IsStale(HardwareSnapshot snapshot)
    {
        return Stopwatch.GetElapsedTime(snapshot.TakenAt) > HardwareSnapshotMaxAge;
    }

    /// <summary>
    /// SmbiosUuid and BiosSerial are copied from the previous snapshot and queried only while still
    /// null, so a successful read is kept for the life of the process. Adapters and memory modules
    /// are read again on every refresh.
    /// </summary>
    private static HardwareSnapshot CollectHardwareSnapshot(HardwareSnapshot? previous)
    {
        var networkAdapters = new List<(string mac, string name, string[] ip, string connectionId)>();
        int? memorySlots = null;

        string? smbiosUuid = previous?.SmbiosUuid;
        string? biosSerial = previous?.BiosSerial;

        var memoryBoards = new List<(string bankLabel, string serialNumber, string manufacturer, string smbMemoryType, uint clockSpeed, double capacity)>();

        try
        {
            // All WMI work for one refresh runs in one delegate on an STA thread, and it fills the
            // lists and locals declared above.
            StaThreadHelper.RunOnStaThread(() =>
            {
                try
                {
                    // Maps each MAC address to a connection name, ignoring case. If this query
                    // fails, the map stays empty and only IP-enabled adapters are kept.
                    var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        using (var nameSearcher = new System.Management.ManagementObjectSearcher(
                            @"root\cimv2",
                            "select MACAddress, NetConnectionID from Win32_NetworkAdapter where NetConnectionID is not null"))
                        {
                            foreach (var item in nameSearcher.Get())
                            {
                                var mac = item["MACAddress"]?.ToString();
                                var name = item["NetConnectionID"]?.ToString();
                                if (mac is not null && name is not null)
                                {
                                    // A later row with the same MAC overwrites the earlier name.
                                    names[mac] = name;
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {

                    }

                    using var searcher = new System.Management.ManagementObjectSearcher("root\\cimv2", "select * from Win32_NetworkAdapterConfiguration");
                    foreach (var adapter in searcher.Get())
                    {
                        string? Mac = null, Caption = null;
                        string[] IP = null;
                        var enabled = false;
                        // Null properties are skipped, so each local keeps its default when WMI
                        // leaves the property empty.
                        foreach (var data in adapter.Properties)
                        {
                            if (data.Value is null) continue;

                            switch (data.Name)
                            {
                                case "MACAddress":
                                    Mac = data.Value.ToString();
                                    break;
                                case "Caption":
                                    Caption = data.Value.ToString();
                                    break;
                                case "IPAddress":
                                    IP = data.Value as string[];
                                    break;
                                case "IPEnabled":
                                    enabled = Convert.ToBoolean(data.Value);
                                    break;
                            }
                        }

                        if (Mac is null) continue;
                        // An adapter is kept if it is IP-enabled or has a connection name. For
                        // example, a disconnected adapter with a connection name and IPEnabled
                        // false is kept with that name, while an adapter with neither is skipped.
                        if (!enabled && !names.ContainsKey(Mac)) continue;

                        names.TryGetValue(Mac, out var connectionId);
                        // Caption falls back to an empty string. IP can stay null here;
                        // GetHardwareInfo turns it into an empty array.
                        networkAdapters.Add((Mac, Caption ?? "", IP, connectionId));
                    }
                }
                catch (Exception)
                {
                    
                }

                if (smbiosUuid is null)
                {
                    try
                    {
                        smbiosUuid = Identifier("Win32_ComputerSystemProduct", "UUID");
                    }
                    catch (Exception)
                    {

                    }
                }

                if (biosSerial is null)
                {
                    try
                    {
                        biosSerial = Identifier("Win32_BIOS", "SerialNumber");
                    }
                    catch (Exception)
                    {

                    }
                }

                try
                {
                    // The first non-null MemoryDevices value is parsed. An empty or non-numeric
                    // value leaves the slot count null.
                    if (int.TryParse(Identifier("Win32_PhysicalMemoryArray", "MemoryDevices"), out var slots))
                    {
                        memorySlots = slots;
                    }
                    else memorySlots = null;

                    // Each property is read in its own try, so a module with one unreadable
                    // property is still listed, with "" or 0 for that field.
                    using var searchMemoryBoard = new System.Management.ManagementObjectSearcher("root\\cimv2", "select * from Win32_PhysicalMemory");
                    foreach (var memoryBoard in searchMemoryBoard.Get())
                    {
                        var BankLabel = "";
                        var SerialNumber = "";
                        var Manufacturer = "";
                        var SMBMemoryType = "";
                        uint ClockSpeed = 0;
                        double Capacity = 0;

                        try
                        {
                            BankLabel = Convert.ToString(memoryBoard.GetPropertyValue("BankLabel")) ?? "";
                        }
                        catch (Exception)
                        {
                        }

                        try
                        {
                            SerialNumber = Convert.ToString(memoryBoard.GetPropertyValue("SerialNumber")) ?? "";
                        }
                        catch (Exception)
                        {
                        }

                        try
                        {
                            Manufacturer = Convert.ToString(memoryBoard.GetPropertyValue("Manufacturer")) ?? "";
                        }
                        catch (Exception)
                        {
                        }

                        try
                        {
                            SMBMemoryType = Convert.ToString(memoryBoard.GetPropertyValue("SMBIOSMemoryType")) ?? "";
                        }
                        catch (Exception)
                        {
                        }

                        try
                        {
                            ClockSpeed = Convert.ToUInt32(memoryBoard.GetPropertyValue("ConfiguredClockSpeed"));
                        }
                        catch (Exception)
                        {
                        }

                        try
                        {
                            Capacity = Convert.ToDouble(memoryBoard.GetPropertyValue("Capacity"));
                        }
                        catch (Exception)
                        {
                        }

                        memoryBoards.Add((BankLabel, SerialNumber, Manufacturer, SMBMemoryType, ClockSpeed, Capacity));
                    }
                }
                catch (Exception)
                {
                    
                }
            });
        }
        catch (Exception)
        {
            
        }

        // The snapshot is built even when every query failed, in which case the lists are empty
        // and the optional values are null.
        return new HardwareSnapshot(
            networkAdapters,
            memorySlots,
            memoryBoards,
            smbiosUuid,
            biosSerial,
            Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// An immutable record that is replaced whole on each refresh. TakenAt is a Stopwatch timestamp
    /// and only has meaning through Stopwatch.GetElapsedTime.
    /// </summary>
    private sealed record HardwareSnapshot(
        List<(string Mac, string Name, string[] Ip, string ConnectionId)> NetworkAdapters,
        int? MemorySlots,
        List<(string BankLabel, string SerialNumber, string Manufacturer, string SmbMemoryType, uint ClockSpeed, double Capacity)> MemoryBoards,
        string? SmbiosUuid,
        string? BiosSerial,
        long TakenAt);
    #endregion

    /// <summary>
    /// Returns the value after the first occurrence of name in args, or null when the switch is
    /// absent or its value is empty.
    /// </summary>
    private static string? ParseArgs(string name, string args)
    {
        // The trailing '=' in the name keeps "--lv-deviceid=" from matching inside
        // "--lv-deviceid2=".
        int index = args.IndexOf(name);
        // quoted is true when the whole switch is wrapped in quotes, as in "--lv-deviceid=a b";
        // the value then ends at the closing quote instead of the next space, giving "a b".
        bool quoted = index > 0 && args[index - 1] == '"';
        if (index != -1)
        {
            int start = index + name.Length;
            int end = quoted ? args.IndexOf('"', start) : args.IndexOf(' ', start);
            // A value that itself starts with a quote, as in --lv-deviceid="a b", skips that quote
            // and ends at the matching one.
            if (start < args.Length && args[start] == '"')
            {
                start++;
                end = args.IndexOf('"', start);
            }
            // With no terminator, the value runs to the end of the command line.
            if (end < 0)
            {
                end = args.Length;
            }
            // An empty value, as in "--lv-deviceid= " followed by more text, has end equal to
            // start and returns null, so the caller falls back to the computed id.
            if (end > start)
            {
                return args.Substring(start, end - start);
            }
        }
        return null;
    }

    // Informational functions

    public byte[] GetMachineId()
    {
        // If this file don't exist, the computer was just installed
        var pathSettings = pathFormatter.FormatPath(@"~/settings");
        // The install marker decides which identifier is used: its presence selects the registry
        // GUID.
        var pathInstall = pathFormatter.FormatPath(@"~/install");
        // When the settings file is absent, an install marker holding the current UTC time is
        // written, which makes the next check true. So a fresh setup, or any machine that already
        // has the marker, uses the registry MachineGuid.
        if (!File.Exists(pathSettings))
        {
            File.WriteAllText(pathInstall, DateTimeOffset.UtcNow.ToString("s"));
        }
        if (File.Exists(pathInstall))
        {
            // A guid that is 'unique'
            return GetMachineId2();
        }
        // A hashed generated guid from some hardwat info
        var str = StaThreadHelper.RunOnStaThread(() => CpuId() + BiosId() + BaseId());
        // The concatenated CPU, BIOS and baseboard identifiers are hashed with SHA-1 into 20
        // bytes, so the same hardware strings give the same id.
        return System.Security.Cryptography.SHA1.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(str));
    }

    /// <summary>
    /// Reads MachineGuid from the HKLM Cryptography key. A missing value falls back to the
    /// Guid.Empty default, and text that is not a GUID makes Guid.Parse throw.
    /// </summary>
    public static byte[] GetMachineId2()
    {
        // A guid that is 'unique'
        return Guid.Parse(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", Guid.Empty)?.ToString() ?? Guid.Empty.ToString()).ToByteArray();
    }

    /// <summary>
    /// Returns the property of the first instance that has a non-null value, as text, or an empty
    /// string when no instance has one.
    /// </summary>
    private static string Identifier(string wmiClass, string wmiProperty)
    {
        var result = "";
        using var moc = new System.Management.ManagementClass(wmiClass);
        var objectCollection = moc.GetInstances();

        foreach (System.Management.ManagementObject mo in objectCollection)
        {
            if (result == null || result == "") // Only get the first one
            {
                if (mo[wmiProperty] != null)
                {
                    try
                    {
                        result = mo[wmiProperty]?.ToString() ?? "";
                        break;
                    }
                    catch
                    {
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Falls back through UniqueId, ProcessorId, Name and Manufacturer, taking the first that is
    /// not empty.
    /// </summary>
    private static string CpuId()
    {
        string retVal = Identifier("Win32_Processor", "UniqueId");
        if (retVal == "") //If no UniqueID, use ProcessorID
        {
            retVal = Identifier("Win32_Processor", "ProcessorId");
            if (retVal == "") //If no ProcessorId, use Name
            {
                retVal = Identifier("Win32_Processor", "Name");
                if (retVal == "") //If no Name, use Manufacturer
                {
                    retVal = Identifier("Win32_Processor", "Manufacturer");
                }
            }
        }
        return retVal;
    }

    /// <summary>
    /// Manufacturer and serial number are concatenated with no separator; either part may be empty.
    /// </summary>
    private static string BiosId()
    {
        return Identifier("Win32_BIOS", "Manufacturer")
            + Identifier("Win32_BIOS", "SerialNumber");
    }

    /// <summary>
    /// Four baseboard properties are concatenated in a fixed order with no separator; changing the
    /// order changes the hash in GetMachineId.
    /// </summary>
    private static string BaseId()
    {
        return Identifier("Win32_BaseBoard", "Model")
            + Identifier("Win32_BaseBoard", "Manufacturer")
            + Identifier("Win32_BaseBoard", "Name")
            + Identifier("Win32_BaseBoard", "SerialNumber");
    }

    /// <summary>
    /// PhysicalAddress.ToString gives uppercase hex with no separators, such as 001A2B3C4D5E.
    /// </summary>
    public static string[] GetMacs()
    {
        // Interfaces without a physical address give an empty string (all zeros on Linux, e.g. the
        // loopback) and are dropped, so the array can be shorter than the interface list or empty.
        return System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Select(x => x.GetPhysicalAddress().ToString()).Where(x => x.Trim('0') != "").ToArray();
    }

    /// <summary>
    /// Computed again on each call, so it reflects the current base directory rather than the value
    /// stored at construction.
    /// </summary>
    public CefV8Value GetUserMode(CefV8Value obj, CefV8Value[] arguments)
    {
        return CefV8Value.CreateString(DetectUserMode());
    }

    /// <summary>
    /// ProgramData is tested before Program Files; the first matching prefix wins, and anything
    /// else counts as a per-user install. A system without Program Files (an empty path) has no
    /// all-users install.
    /// </summary>
    private static string DetectUserMode()
    {
        // The checks are plain case-insensitive prefix matches. An app under C:\Program Files\App
        // gives AllUsers, while one under a user profile folder gives SingleUser.
        var appDir = AppDomain.CurrentDomain.BaseDirectory;
        var progData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

        if (appDir.StartsWith(progData, StringComparison.OrdinalIgnoreCase))
            return "ProgramData";
        if (progFiles != "" && appDir.StartsWith(progFiles, StringComparison.OrdinalIgnoreCase))
            return "AllUsers";

        return "SingleUser";
    }
}
