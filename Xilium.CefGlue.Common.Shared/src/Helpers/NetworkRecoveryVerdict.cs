using System.Net;

namespace Xilium.CefGlue.Common.Shared.Helpers;

/// <summary>
///     Decides whether losing the network justifies restarting the host: whether a response
///     proves that the server was reached, and whether the server has stayed out of reach for
///     the whole grace period.
/// </summary>
public static class NetworkRecoveryVerdict {
  /// <summary>
  ///     The shutdown reason recorded when a restart is decided.
  /// </summary>
  public const string Reason = "NetworkRecovered";

  /// <summary>How long the host may stay unreachable before the platform is blamed.</summary>
  public static readonly TimeSpan Grace = TimeSpan.FromMinutes(2);

  /// <summary>
  ///     Whether a status for <paramref name="url"/> proves the server was reached: a positive
  ///     status below <see cref="HttpStatusCode.InternalServerError" /> other than a proxy's 407,
  ///     from an http(s) URL whose host is the platform's domain or one of its subdomains, but not
  ///     one of the app hosts.
  /// </summary>
  public static bool ProvesServerReach(string url, int httpStatus) {
    // 1. the numeric side
    if (httpStatus <= 0 || httpStatus == (int)HttpStatusCode.ProxyAuthenticationRequired || httpStatus >= (int)HttpStatusCode.InternalServerError)
      return false;
    // 2. the identity side
    if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
        || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
      return false;
    // Matching is on the lowercased host with ordinal suffix checks, so a look-alike such as
    // evilplatform.example does not pass because the dot is required.
    var host = uri.Host.ToLowerInvariant();
    if (host != "platform.example" && !host.EndsWith(".platform.example", StringComparison.Ordinal))
      return false;
    // 3. the app hosts do not count
    return host != "app.platform.example" && host != "apps.platform.example" && !host.EndsWith(".app.platform.example", StringComparison.Ordinal);
  }

  /// <summary>
  ///     Whether to restart: only when no page reached the server in this process, the host has
  ///     been out of reach since a known moment for at least <see cref="NetworkRecoveryVerdict.Grace" />,
  ///     and the previous shutdown was not already a restart for this reason.
  /// </summary>
  public static bool ShouldRestart(
      DateTimeOffset? chromiumReachedAt,
      DateTimeOffset? hostReachingSince,
      DateTimeOffset now,
      string previousShutdownReason) {
    // a page provably reached the server in this process
    if (chromiumReachedAt is not null) return false;
    // stamp unknown: never a verdict
    if (hostReachingSince is not { } since) return false;
    // a process blames the platform at most once, across restarts too
    if (previousShutdownReason == Reason) return false;
    // the host has been out of reach for the whole grace
    return now - since >= Grace;
  }
}
