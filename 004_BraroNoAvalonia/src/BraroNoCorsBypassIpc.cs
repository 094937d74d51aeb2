namespace BraroNo.Avalonia;

/// <summary>
/// The network layer's questions about CORS: may this frame, or this Service Worker, skip the CORS
/// check? They are answered by the registered request handler from the apps' declared
/// authorizations; with none registered, nothing may.
/// </summary>
public static class BraroNoCorsBypassIpc
{
	private static BraroNoRequestHandler? _handler;

	/// <summary>The last registered handler answers.</summary>
	public static void Register(BraroNoRequestHandler handler)
	{
		_handler = handler;
	}

	public static bool AllowsFrame(string frameIdentifier, string frameName, bool parentIsMainFrame) =>
		_handler?.AllowsFrameCorsBypass(frameIdentifier, frameName, parentIsMainFrame) ?? false;

	public static bool AllowsServiceWorker(string scope, string scriptUrl) =>
		_handler?.AllowsServiceWorkerCorsBypass(scope, scriptUrl) ?? false;
}
