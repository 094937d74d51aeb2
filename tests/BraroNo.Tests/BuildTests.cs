namespace BraroNo.Tests;

public class BuildTests
{
    [Fact]
    public void SharedLibraryLoads() => Assert.Equal("Xilium.CefGlue.Common.Shared", typeof(Xilium.CefGlue.Common.Shared.Helpers.ProxyLogRedaction).Assembly.GetName().Name);
}
