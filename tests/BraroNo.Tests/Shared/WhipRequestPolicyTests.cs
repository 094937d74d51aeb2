/*
 * Tests WhipRequestPolicy. Check returns null to allow a request, or a denial message prefixed
 * "httpRequest: ". Completed reports responses back to the policy so it learns which session URLs
 * exist. PATCH and DELETE stay denied until a 201 POST response names the session, and a DELETE
 * answered with 404 makes the policy forget it.
 */
using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Tests.Shared;

public class WhipRequestPolicyTests
{
    static readonly Uri Endpoint = new("https://media.example/whip/room1");
    static readonly string[] Bearer = ["Authorization"];
    readonly WhipRequestPolicy _policy = new();

    [Fact]
    public void SessionLifecycleOnlyTargetsSessionsItSawCreated()
    {
        var session = new Uri("https://media.example/whip/room1/session/42");

        Assert.Null(_policy.Check("POST", Endpoint, "application/sdp", "v=0\r\no=- 1 1 IN IP4 0.0.0.0", Bearer));
        Assert.StartsWith("httpRequest: PATCH only targets", _policy.Check("PATCH", session, WhipRequestPolicy.IceFragmentContentType, "a=x", Bearer));

        // The relative location resolves against Endpoint by replacing its last segment room1,
        // giving /whip/room1/session/42, which is exactly session.
        _policy.Completed("POST", Endpoint, 201, "room1/session/42");
        Assert.Null(_policy.Check("PATCH", session, WhipRequestPolicy.IceFragmentContentType, "a=x", Bearer));
        Assert.NotNull(_policy.Check("PATCH", session, "text/plain", "a=x", Bearer));
        Assert.Equal("httpRequest: DELETE carries no body", _policy.Check("DELETE", session, null, "x", Bearer));
        Assert.Null(_policy.Check("DELETE", session, null, null, Bearer));

        // A 404 on DELETE drops the recorded session, so the next DELETE to it is refused.
        _policy.Completed("DELETE", session, 404, null);
        Assert.NotNull(_policy.Check("DELETE", session, null, null, Bearer));
    }

    [Fact]
    public void CrossOriginOrFailedCreationsAreNeverRecorded()
    {
        _policy.Completed("POST", Endpoint, 201, "https://evil.example/s/1");
        // Neither location is recorded: the first leaves the endpoint's origin, and the second
        // comes with 200 rather than 201.
        _policy.Completed("POST", Endpoint, 200, "/whip/room1/s/2");

        Assert.NotNull(_policy.Check("DELETE", new Uri("https://evil.example/s/1"), null, null, []));
        Assert.NotNull(_policy.Check("DELETE", new Uri("https://media.example/whip/room1/s/2"), null, null, []));
    }

    /// <summary>
    /// Method names match case-sensitively. Cookie is refused on POST, yet a body-less GET carrying
    /// it passes. A POST body of hello is rejected as an SDP offer while v=0 is accepted.
    /// </summary>
    [Theory]
    [InlineData("POST", "application/json", "v=0", "Authorization", "httpRequest: POST only carries a body of type application/sdp")]
    [InlineData("POST", "application/sdp", "hello", "Authorization", "httpRequest: POST only carries an SDP offer")]
    [InlineData("POST", "application/sdp", "v=0", "Cookie", "httpRequest: POST does not carry the Cookie header")]
    [InlineData("post", "application/sdp", "v=0", "Authorization", "httpRequest: unsupported method post")]
    [InlineData("GET", null, "body", "Cookie", "httpRequest: GET carries no body")]
    [InlineData("GET", null, null, "Cookie", null)]
    public void RequestShapesOutsideThePolicyAreDenied(string method, string? type, string? body, string header, string? denial) =>
        Assert.Equal(denial, _policy.Check(method, Endpoint, type, body, [header]));
}
