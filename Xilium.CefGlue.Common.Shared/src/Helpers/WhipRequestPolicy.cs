using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
/// What a galtaro may ask of the WHIP seam.
///
/// <para>An offer may only be an SDP offer, session management may only target
/// sessions this policy saw created, and only a fixed set of headers may be
/// supplied on writes.</para>
/// </summary>
public sealed class WhipRequestPolicy
{
    /// <summary>
    /// Every caller of Shared uses one session set, so a session created through one caller is a
    /// valid PATCH or DELETE target for all of them.
    /// </summary>
    public static WhipRequestPolicy Shared { get; } = new();

    /// <summary>The media type of a WHIP offer.</summary>
    public const string OfferContentType = "application/sdp";

    /// <summary>RFC 8840's trickle-ICE body format.</summary>
    public const string IceFragmentContentType = "application/trickle-ice-sdpfrag";

    /// <summary>
    /// The headers a galtaro may supply on POST, PATCH and DELETE.
    /// </summary>
    private static readonly HashSet<string> WriteHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Authorization", "Accept", "If-Match",
    };

    /// <summary>
    /// Session URLs this policy was issued by a 201 for. PATCH and DELETE may only
    /// ever target one of these, so a galtaro cannot aim its bearer at anything
    /// else on the origin. Keyed by the absolute URL as the client resolved it.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> sessions =
        new(StringComparer.Ordinal);

    /// <summary>
    /// The deny reason for a request shape, or <c>null</c> to allow.
    /// </summary>
    public string? Check(string method, Uri url, string? contentType, string? body, IEnumerable<string> headerNames)
    {
        // The method match is ordinal and case-sensitive: "get" or "post" falls to the default and
        // is denied.
        switch (method)
        {
            case "GET":
            case "HEAD":
                if (body is not null) return $"httpRequest: {method} carries no body";
                return null;  // no header allowlist on reads.
            case "POST":
            case "PATCH":
            case "DELETE":
                // One header outside the allowlist denies the whole write. An empty header list
                // passes.
                foreach (var name in headerNames)
                    if (!WriteHeaders.Contains(name)) return $"httpRequest: {method} does not carry the {name} header";
                break;
            default:
                return $"httpRequest: unsupported method {method}";
        }

        // POST is the only write not checked against known sessions, because it is what creates
        // them.
        if (method == "POST")
        {
            if (!string.Equals(contentType, OfferContentType, StringComparison.OrdinalIgnoreCase))
                return $"httpRequest: POST only carries a body of type {OfferContentType}";
            // An SDP body begins with its version line "v=0". Anything else, including an empty or
            // null body, is denied.
            if (body is null || !body.StartsWith("v=0", StringComparison.Ordinal))
                return $"httpRequest: POST only carries an SDP offer";
            return null;
        }

        // The lookup uses the URL's absolute form with an ordinal compare, so it must match the
        // form Completed recorded.
        if (!sessions.ContainsKey(url.AbsoluteUri))
            return $"httpRequest: {method} only targets a WHIP session created by this galtaro";

        if (method == "PATCH")
        {
            if (!string.Equals(contentType, IceFragmentContentType, StringComparison.OrdinalIgnoreCase) || body is null)
                return $"httpRequest: PATCH only carries a body of type {IceFragmentContentType}";
            return null;
        }

        if (body is not null) return "httpRequest: DELETE carries no body";
        return null;
    }

    /// <summary>
    /// What a finished exchange taught the policy. Only a real 201 with a
    /// same-origin location records a session.
    /// </summary>
    public void Completed(string method, Uri url, int status, string? location)
    {
        // A relative Location resolves against the request URL. A location on another scheme, host
        // or port is never recorded, so it can never become a PATCH or DELETE target.
        if (method == "POST" && status == 201 && location is not null &&
            Uri.TryCreate(url, location, out var session) && SameOrigin(url, session))
        {
            // Only the key matters. Recording the same session twice is harmless.
            sessions[session.AbsoluteUri] = 0;
        }
        else if (method == "DELETE")
        {
            // 404 included: no session for that resource is the finished state
            // DELETE asks for, and a dead URL must not stay a PATCH target.
            if ((status >= 200 && status < 300) || status == 404)
                sessions.TryRemove(url.AbsoluteUri, out _);
        }
    }

    private static bool SameOrigin(Uri a, Uri b) =>
        string.Equals(a.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase) &&
        a.Port == b.Port;
}
