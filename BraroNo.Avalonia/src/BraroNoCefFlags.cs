namespace BraroNo.Avalonia;

/// <summary>
/// The Chromium command-line flags the browser starts with. With a fixed proxy server saved, it
/// goes to Chromium as --proxy-server, and the beacon reports that the flag was set.
/// </summary>
public static class BraroNoCefFlags
{
	public static KeyValuePair<string, string>[] GetFlags()
	{
		var flags = new List<KeyValuePair<string, string>>();
		if (Proxy.CurrentMode == ProxyMode.FixedServer)
		{
			var server = Proxy.BuildChromiumProxyServerValue(Proxy.CurrentServer);
			if (server != null)
			{
				flags.Add(new("proxy-server", server));
				Proxy.Log($"BraroNoCefFlags - proxy-server {server}");
			}
			Proxy.ChromiumProxyServerFlag = server != null;
		}
		return flags.ToArray();
	}
}
