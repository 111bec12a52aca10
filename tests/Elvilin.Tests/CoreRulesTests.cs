/*
 * Unit tests that need no server. They cover magnet parsing, mapping proxy failures to kinds, the
 * Beijing-day usage counter, and the app log tail with its URL sanitizer.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using Elvilin.Core.BrowserProxy;
using Elvilin.Core.Diagnostics;
using Elvilin.Core.Download;

namespace Elvilin.Tests;

public class CoreRulesTests
{
    [Fact]
    public void MagnetParser_ReadsHexAndBase32AsOneHash_AndRefusesAMagnetWithoutBtih()
    {
        // Percent-encoded values are decoded: %20 becomes a space in the name, and %3A%2F%2F
        // becomes :// in the tracker.
        var hex = MagnetParser.Parse("magnet:?xt=urn:btih:3B245504CF5F11BBDBE1201CEA6A6BF45AEE1BC0&dn=A%20B&tr=udp%3A%2F%2Ft.example%3A80");
        var base32 = MagnetParser.Parse("magnet:?xt=urn:btih:HMSFKBGPL4I3XW7BEAOOU2TL6RNO4G6A");

        Assert.Equal("3b245504cf5f11bbdbe1201cea6a6bf45aee1bc0", hex.InfoHash);
        Assert.Equal(hex.InfoHash, base32.InfoHash);
        Assert.Equal("A B", hex.DisplayName);
        Assert.Equal(["udp://t.example:80"], hex.Trackers);
        Assert.Throws<FormatException>(() => MagnetParser.Parse("magnet:?dn=nohash"));
    }

    [Fact]
    public void FailureClassifier_GivesTheKindForStatusDnsTimeoutAndTls()
    {
        Assert.Equal(BrowserProxyFailureKind.Unauthenticated, BrowserProxyFailureClassifier.Classify(401, null, "x"));
        Assert.Equal(BrowserProxyFailureKind.QuotaExceeded, BrowserProxyFailureClassifier.Classify(402, null, "x"));
        // With status 0, the kind comes from the exception. A SocketException with HostNotFound
        // inside an HttpRequestException means DNS, a TimeoutException means Connection, and an
        // inner AuthenticationException means TLS.
        Assert.Equal(BrowserProxyFailureKind.DnsResolution,
            BrowserProxyFailureClassifier.Classify(0, new HttpRequestException("x", new SocketException((int)SocketError.HostNotFound)), null));
        Assert.Equal(BrowserProxyFailureKind.Connection, BrowserProxyFailureClassifier.Classify(0, new TimeoutException(), null));
        Assert.Equal(BrowserProxyFailureKind.Tls,
            BrowserProxyFailureClassifier.Classify(0, new HttpRequestException("x", new AuthenticationException()), null));
    }

    [Fact]
    public void DailyUsage_AddsBytesTimesFactor_AndStartsAgainAfterTheBeijingDayBoundary()
    {
        var now = new DateTimeOffset(2026, 12, 14, 15, 59, 0, TimeSpan.Zero); // 23:59 in Beijing
        // The clock is a lambda over now, so reassigning now below moves the counter's time.
        var counter = new BrowserDailyUsageCounter(() => now);
        counter.Add(1000, 1.5);
        // A factor of 0 is metered as 1: 1000 × 1.5 + 500 × 1 = 2000 metered bytes, against 1500
        // raw.
        counter.Add(500, 0);

        Assert.Equal(1500, counter.Snapshot.RawBytes);
        Assert.Equal(2000, counter.Snapshot.MeteredBytes);

        // Two minutes later it is 00:01 in UTC+8, a new China day, so CheckChinaDay starts the
        // counts again from zero.
        now = now.AddMinutes(2);
        counter.CheckChinaDay();
        Assert.Equal(("2026-12-15", 0L), (counter.Snapshot.ChinaDate, counter.Snapshot.RawBytes));
    }

    [Fact]
    public void AppLog_TailReturnsTheLastLinesNewestLast_AndSanitizerDropsSecrets()
    {
        var marker = Guid.NewGuid().ToString("N");
        // The GUID marker filters out lines written by other tests that share the same log.
        for (var i = 0; i < 5; i++) AppLog.Info("test", $"{marker} line {i}");

        var tail = AppLog.ReadTail(500).Where(l => l.Contains(marker)).ToList();

        Assert.Equal(5, tail.Count);
        Assert.EndsWith($"{marker} line 0", tail[0]);
        Assert.EndsWith($"{marker} line 4", tail[^1]);
        Assert.Single(AppLog.ReadTail(1));
        // With true, the path is kept but user info, query and fragment are dropped; with false,
        // only scheme and host remain.
        Assert.Equal("https://h.example:8443/cfg/a.txt",
            LogSanitizer.DescribeUrl("https://user:pw@h.example:8443/cfg/a.txt?token=secret#x", true));
        Assert.Equal("http://h.example", LogSanitizer.DescribeUrl("http://h.example/api?ticket=t", false));
    }
}
