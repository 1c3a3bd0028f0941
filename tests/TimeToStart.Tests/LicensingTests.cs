using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using TimeToStart.Licensing;
using TimeToStart.Stubs;
using Xunit;

namespace TimeToStart.Tests;

public class LicensingTests
{
    private static readonly MachineIdentity Machine = new("M1M1M1M1M1M1M1M1M1M1", "M2M2M2M2M2M2M2M2M2M2");

    /// <summary>A key whose checksum is right; the server still has to accept it, and the stand-in never does.</summary>
    private static string WellFormedKey(string prefix, string body19) => prefix + body19 + LicenseKey.CheckChar(prefix, body19);

    private static int FreeLoopbackPort()
    {
        // Port 0 lets the OS pick a free port; the probe is stopped at once so the test can bind
        // that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static LicenseClient ClientFor(int port) =>
        new(ProductLicensing.TimeToStart with { ApiBase = new Uri($"http://127.0.0.1:{port}/api/v1/") }, "1.0.0");

    [Fact]
    public async Task StandInServerRefusesActivation()
    {
        int port = FreeLoopbackPort();
        var server = new LicenseServer($"http://127.0.0.1:{port}/");
        server.Start();
        try
        {
            var key = WellFormedKey("TTS", "0123456789ABCDEFGHJ");
            var result = await ClientFor(port).ActivateAsync(key, Machine);
            Assert.False(result.Ok);
            Assert.False(result.NetworkFailure);
            Assert.Equal("invalid_key", result.Error);
            Assert.Contains(key, result.Message);
            Assert.Null(result.License);
        }
        finally { server.Stop(); }
    }

    [Fact]
    public async Task UnreachableServerIsANetworkFailure()
    {
        // Nothing listens on the freshly freed port, so the connection fails and the client
        // reports that as NetworkFailure rather than as a refusal.
        var result = await ClientFor(FreeLoopbackPort()).ActivateAsync("TTS-00000-00000-00000-00000", Machine);
        Assert.False(result.Ok);
        Assert.True(result.NetworkFailure);
    }

    [Fact]
    public void NormalizeCleansUpPastedKeysAndRefusesWrongOnes()
    {
        string key = WellFormedKey("TTS", "01123456789ABCDEFGH");
        // O, I and l stand for 0, 1 and 1.
        Assert.True(LicenseKey.TryNormalize($" tts-OIl23 4567-89abc  defgh{char.ToLowerInvariant(key[^1])} ", "TTS", out var normalized));
        Assert.Equal($"TTS-01123-45678-9ABCD-EFGH{key[^1]}", normalized);

        // A key whose check character is right for another prefix is still refused when TTS is
        // required.
        Assert.False(LicenseKey.TryNormalize(WellFormedKey("ABC", "01123456789ABCDEFGH"), "TTS", out _));
        // Here the fifth body character is changed from 3 to 8, so the check character no longer
        // matches even though the prefix is right.
        Assert.False(LicenseKey.TryNormalize("TTS01128456789ABCDEFGH" + key[^1], "TTS", out _));
    }

    [Fact]
    public void TrialKeepsItsFirstDayAndEndsAfterDay15()
    {
        var first = new UsageData("2026-03-01", "2026-03-01", "m1");
        // Touch moves LastDay forward to the given day and keeps FirstDay.
        var later = UsageTracker.Touch(first, new DateTime(2026, 3, 10, 9, 0, 0));
        Assert.Equal(("2026-03-01", "2026-03-10"), (later.FirstDay, later.LastDay));
        // A clock set back keeps the last day, and the record is left as it was.
        Assert.Same(later, UsageTracker.Touch(later, new DateTime(2026, 3, 2)));

        // From the first day through the fifteenth, TrialDay equals TrialDays; one day more goes
        // beyond it, and a LastDay written in another date format yields Over.
        Assert.Equal(ProductLicensing.TrialDays, UsageTracker.TrialDay(first with { LastDay = "2026-03-15" }));
        Assert.True(UsageTracker.TrialDay(first with { LastDay = "2026-03-16" }) > ProductLicensing.TrialDays);
        Assert.Equal(UsageTracker.Over, UsageTracker.TrialDay(first with { LastDay = "16.03.2026" }));
    }

    /// <summary>
    /// Null, text without dot-separated parts, parts that aren't valid base64url, and an unknown
    /// kid must each be refused.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("not a license")]
    [InlineData("tts-2026-1.!!.!!")]
    [InlineData("unknown-kid.e30.AAAA")]
    public void MalformedOrUntrustedLicenseIsInvalid(string? license) =>
        Assert.False(LicenseService.TryVerify(license, ProductLicensing.TimeToStart, Machine, out _));

    [Fact]
    public void LicenseWhoseSignatureDoesNotMatchItsPayloadIsInvalid()
    {
        // A payload right for this PC under the trusted kid, carrying a signature made for other bytes.
        var payload = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(new
        {
            product = "timetostart", key = "TTS-00000-00000-00000-00000", m1 = Machine.M1, m2 = Machine.M2, issued = "2026-03-01",
        }));
        var signature = Base64Url.EncodeToString(Enumerable.Repeat((byte)0x5A, 64).ToArray());
        // On failure TryVerify leaves the out key empty instead of handing back the key named in
        // the payload.
        Assert.False(LicenseService.TryVerify($"tts-2026-1.{payload}.{signature}", ProductLicensing.TimeToStart, Machine, out var key));
        Assert.Equal("", key);
    }
}
