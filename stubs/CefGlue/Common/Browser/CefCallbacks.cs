// Stand-in for CefGlue's browser-side callbacks: each hands its answer on to the stand-in's browser,
// once.
namespace Xilium.CefGlue;

// The program's request handlers answer at once (no ContinueAsync, no deferred open or read), so these two
// hand nothing on.
public sealed class CefCallback
{
    internal CefCallback() { }
}

public sealed class CefResourceReadCallback
{
    internal CefResourceReadCallback() { }
}

// The stand-in's loader reads each response whole: it never asks a handler to skip.
public sealed class CefResourceSkipCallback { }

public sealed class CefAuthCallback
{
    private Action<string, string> _done;

    internal CefAuthCallback(Action<string, string> done) { _done = done; }

    public void Continue(string username, string password)
        => Interlocked.Exchange(ref _done, null)?.Invoke(username ?? "", password ?? "");

    // A cancelled challenge answers with null credentials.
    public void Cancel() => Interlocked.Exchange(ref _done, null)?.Invoke(null, null);
}

public sealed class CefMediaAccessCallback
{
    private Action<CefMediaAccessPermissionTypes> _done;

    internal CefMediaAccessCallback(Action<CefMediaAccessPermissionTypes> done) { _done = done; }

    public void Continue(CefMediaAccessPermissionTypes allowedPermissions)
        => Interlocked.Exchange(ref _done, null)?.Invoke(allowedPermissions);
}

public sealed class CefPermissionPromptCallback
{
    private Action<CefPermissionRequestResult> _done;

    internal CefPermissionPromptCallback(Action<CefPermissionRequestResult> done) { _done = done; }

    public void Continue(CefPermissionRequestResult result) => Interlocked.Exchange(ref _done, null)?.Invoke(result);
}

[Flags]
public enum CefMediaAccessPermissionTypes
{
    DeviceAudioCapture = 1, DeviceVideoCapture = 2,
}

[Flags]
public enum CefPermissionRequestTypes
{
    None = 0, CameraStream = 1 << 3, MicStream = 1 << 12,
}

public enum CefPermissionRequestResult { Accept }
