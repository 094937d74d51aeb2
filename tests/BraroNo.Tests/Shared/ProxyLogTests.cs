/*
 * Tests the redaction of proxy log lines and the pruning of old log files. ProxyLogRedaction keeps
 * a literal secret in static state, so Dispose clears it before the next test runs. Retention is
 * checked two ways: proxy logs by count, keeping the newest, and app logs by age.
 */
using Xilium.CefGlue.Common.Shared.Helpers;

namespace BraroNo.Tests.Shared;

public class ProxyLogTests : IDisposable
{
    readonly TempDir _dir = new();

    public void Dispose()
    {
        ProxyLogRedaction.SetLiteralSecret(null);
        _dir.Dispose();
    }

    [Fact]
    public void RedactionScrubsEveryCredentialShapeAndKeepsTheRest()
    {
        // The literal secret is scrubbed wherever it appears. Pattern-matched shapes are scrubbed
        // as well: URL user info, bearer tokens, key and password parameters, JWTs and quoted
        // token values.
        ProxyLogRedaction.SetLiteralSecret("alice.k");

        var line = ProxyLogRedaction.Redact(
            "login alice.k via http://alice:pw@proxy.local/ Authorization: Bearer abcdefghijklmnop " +
            "key=lvk_0123456789ab ?Pass_Word=hunter2&page=3 jwt eyJhbGciOiJI.eyJzdWIiOiIx.sig token=\"qu0ted x\"");

        foreach (var secret in new[] { "alice.k", "alice:pw", "abcdefghijklmnop", "lvk_0123456789ab", "hunter2", "eyJhbGciOiJI", "qu0ted" })
            Assert.DoesNotContain(secret, line);
        Assert.Contains("page=3", line);
        Assert.Contains("proxy.local", line);
        // Redacting a line a second time changes nothing, and null gives an empty string.
        Assert.Equal(line, ProxyLogRedaction.Redact(line));
        Assert.Equal("", ProxyLogRedaction.Redact(null!));
    }

    [Fact]
    public void ShortLoginIsNotScrubbedLiterally()
    {
        // A two-character login is too short to scrub literally, so the line comes back unchanged.
        ProxyLogRedaction.SetLiteralSecret("al");
        Assert.Equal("al is here", ProxyLogRedaction.Redact("al is here"));
    }

    [Fact]
    public void RetentionKeepsTheNewestFilesAndRecognisesRedactedOnes()
    {
        // Seven logs are written with times an hour apart, and every even-numbered one starts with
        // the redaction marker.
        for (var i = 0; i < 7; i++)
        {
            var path = _dir.File($"proxy_{i}_host_1.log");
            File.WriteAllText(path, i % 2 == 0 ? ProxyLogRetention.RedactedMarker + "\nline\n" : "line\n");
            File.SetLastWriteTimeUtc(path, new DateTime(2026, 1, 1).AddHours(i));
        }
        File.WriteAllText(_dir.File("other.txt"), "");

        // Pruning deletes the two oldest logs, 0 and 1, keeps five, and leaves other.txt alone
        // because it does not match the pattern.
        Assert.Equal(2, ProxyLogRetention.Prune(_dir.Path, "proxy_*.log"));

        Assert.Equal(Enumerable.Range(2, 5).Select(i => $"proxy_{i}_host_1.log"),
            Directory.GetFiles(_dir.Path, "proxy_*").Select(Path.GetFileName).Order());
        Assert.True(ProxyLogRetention.IsRedacted(_dir.File("proxy_2_host_1.log")));
        Assert.False(ProxyLogRetention.IsRedacted(_dir.File("proxy_3_host_1.log")));
        // A missing file counts as not redacted, and a missing folder prunes nothing.
        Assert.False(ProxyLogRetention.IsRedacted(_dir.File("missing.log")));
        Assert.Equal(0, ProxyLogRetention.Prune(_dir.File("missing"), "proxy_*.log"));
    }

    [Fact]
    public void AppLogsOlderThanTheMaximumAgeArePruned()
    {
        var now = new DateTime(2026, 6, 1, 12, 0, 0, DateTimeKind.Utc);
        File.WriteAllText(_dir.File("app_old.log"), "");
        // One log is an hour past MaxAge and one is a day old; measured against the given now,
        // only the older one is removed.
        File.SetLastWriteTimeUtc(_dir.File("app_old.log"), now - AppLogRetention.MaxAge - TimeSpan.FromHours(1));
        File.WriteAllText(_dir.File("app_new.log"), "");
        File.SetLastWriteTimeUtc(_dir.File("app_new.log"), now - TimeSpan.FromDays(1));

        Assert.Equal(1, AppLogRetention.PruneOlderThan(_dir.Path, "app_*.log", AppLogRetention.MaxAge, now));
        Assert.Equal(["app_new.log"], Directory.GetFiles(_dir.Path).Select(Path.GetFileName));
        Assert.Equal(0, AppLogRetention.PruneOlderThan(_dir.File("absent"), "app_*.log", AppLogRetention.MaxAge, now));
    }
}
