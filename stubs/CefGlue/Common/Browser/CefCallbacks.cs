// Stand-in for CefGlue's browser-side callbacks: each hands its answer on to the stand-in's browser,
// once.
namespace Xilium.CefGlue;

public sealed class CefCallback
{
    private Action<bool> _done;

    internal CefCallback(Action<bool> done) { _done = done; }

    public void Continue() => Interlocked.Exchange(ref _done, null)?.Invoke(true);

    public void Cancel() => Interlocked.Exchange(ref _done, null)?.Invoke(false);
}

public sealed class CefResourceReadCallback
{
    private Action<int> _done;

    internal CefResourceReadCallback(Action<int> done) { _done = done; }

    // bytesRead > 0: more data is ready; 0: the response is complete; < 0: it failed.
    public void Continue(int bytesRead) => Interlocked.Exchange(ref _done, null)?.Invoke(bytesRead);
}

public sealed class CefResourceSkipCallback
{
    private Action<long> _done;

    internal CefResourceSkipCallback(Action<long> done) { _done = done; }

    public void Continue(long bytesSkipped) => Interlocked.Exchange(ref _done, null)?.Invoke(bytesSkipped);
}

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

    public void Cancel() => Continue(CefMediaAccessPermissionTypes.None);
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
    None = 0, DeviceAudioCapture = 1, DeviceVideoCapture = 2,
}

[Flags]
public enum CefPermissionRequestTypes
{
    None = 0, CameraStream = 1 << 3, MicStream = 1 << 12,
}

public enum CefPermissionRequestResult { Accept }
