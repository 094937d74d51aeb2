namespace BraroNo.Tests.Host;

/// <summary>The browser chrome around the page: the serial port chooser, keys, menus, popups, prefs, crashes.</summary>
[Collection("braroNo program")]
public class ChromeTests
{
	[Fact]
	public void SerialChooserRequestReachesThePageHandlerAndItsAnswerCompletesItAlsoAfterReload()
	{
		using var run = new HostRun();
		var page = run.WritePage("serial.html", "<html><head><title>Serial</title></head><body><script>" +
			"var sp = braroNoNative.serialport, io = braroNoNative.io, n = io.FileExists('~/reloaded') ? 2 : 1;" +
			"sp.SetChooserRequestHandler(function (r) {" +
			"  console.log('chooser ' + r.requestId + ' ' + r.appId + ' ' + r.filtersJson);" +
			"  sp.SerialChooserRespond(r.requestId, '/dev/ttyS' + n);" +
			"  if (n == 1) { io.WriteFile('~/reloaded', '1'); braroNoNative.host.Reload(); }" +
			"});" +
			"console.log('chooser ready ' + n);</script></body></html>");
		run.Start("--skip-healthcheck", "--force", "--starturl=file://" + page);
		for (var n = 1; n <= 2; n++)
		{
			Assert.True(run.WaitForOutput("chooser ready " + n, 60), run.Output);
			File.WriteAllText(run.SerialChooserRequest, "kiosk-app [{\"usbVendorId\":1027}]\n");
			Assert.True(run.WaitForOutput($"serial chooser {n} chose port /dev/ttyS{n}", 30), run.Output);
			Assert.Contains($"chooser {n} kiosk-app [{{\"usbVendorId\":1027}}]", run.Output);
		}
	}
}
