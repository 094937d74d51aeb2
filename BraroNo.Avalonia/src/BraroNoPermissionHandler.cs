/*
 * Grants camera and microphone without a prompt to pages whose scheme, host and port match the
 * start URL, through both CEF's media-access request and its permission prompt. Any request naming
 * another permission, or coming from another origin, returns false so CEF answers it as usual.
 */
using Xilium.CefGlue;
using Xilium.CefGlue.Common.Handlers;

namespace BraroNo.Avalonia;

/// <summary>
/// The start URL's origin gets the camera and microphone it asks for, without a prompt; other
/// origins and other permissions keep CEF's default answer.
/// </summary>
public class BraroNoPermissionHandler : PermissionHandler
{
	private const CefMediaAccessPermissionTypes DeviceCapture =
		CefMediaAccessPermissionTypes.DeviceAudioCapture | CefMediaAccessPermissionTypes.DeviceVideoCapture;
	private const CefPermissionRequestTypes MediaStreams =
		CefPermissionRequestTypes.MicStream | CefPermissionRequestTypes.CameraStream;

	protected override bool OnRequestMediaAccessPermission(CefBrowser browser, CefFrame frame, string requestingOrigin,
		CefMediaAccessPermissionTypes requestedPermissions, CefMediaAccessCallback callback)
	{
		// A request that includes anything beyond audio or video capture is left to CEF whole, not
		// partly granted.
		if (!IsStartOrigin(requestingOrigin) || (requestedPermissions & ~DeviceCapture) != 0)
			return false;
		callback.Continue(requestedPermissions);
		return true;
	}

	protected override bool OnShowPermissionPrompt(CefBrowser browser, ulong promptId, string requestingOrigin,
		CefPermissionRequestTypes requestedPermissions, CefPermissionPromptCallback callback)
	{
		// An empty request is left to CEF too, since None would otherwise pass the mask test.
		if (!IsStartOrigin(requestingOrigin) || requestedPermissions == CefPermissionRequestTypes.None
			|| (requestedPermissions & ~MediaStreams) != 0)
			return false;
		callback.Continue(CefPermissionRequestResult.Accept);
		return true;
	}

	/// <summary>
	/// Compares scheme, host and port case-insensitively; an unparsable origin never matches.
	/// </summary>
	private static bool IsStartOrigin(string origin) =>
		Uri.TryCreate(BraroNoCefConfig.StartUrl, UriKind.Absolute, out var start)
		&& Uri.TryCreate(origin, UriKind.Absolute, out var requesting)
		&& string.Equals(start.GetLeftPart(UriPartial.Authority), requesting.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase);
}
