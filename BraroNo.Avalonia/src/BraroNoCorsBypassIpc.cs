namespace BraroNo.Avalonia;

/// <summary>
/// Holds the request handler that answers the network layer's questions about CORS (may this frame,
/// or this Service Worker, skip the CORS check?) from the apps' declared authorizations. The
/// patched network layer that asks them is not here.
/// </summary>
public static class BraroNoCorsBypassIpc
{
	private static BraroNoRequestHandler? _handler;

	/// <summary>The last registered handler answers.</summary>
	public static void Register(BraroNoRequestHandler handler)
	{
		_handler = handler;
	}
}
