using Valnetec.Infrastructure.Services;

namespace Valnetec.Tests.Services;

/// <summary>
/// The speed test pointed at the stand-in through NetworkSpeedTestService.RemoteBaseAddress, so
/// every probe and transfer stays on 127.0.0.1. Both tests sit in one class because the setting is
/// static; xunit runs a class's tests one after another.
/// </summary>
public sealed class NetworkSpeedTestServiceTests
{
    [Fact]
    public async Task SpeedAndLagTestMeasuresThroughputAndGradesBufferbloat()
    {
        await using var server = await StandInServerHost.StartAsync();
        NetworkSpeedTestService.RemoteBaseAddress = server.BaseAddress;
        try
        {
            var (speed, lag) = await NetworkSpeedTestService.RunSpeedAndLagTestAsync();

            Assert.True(speed.IsSuccess, speed.ErrorMessage);
            Assert.True(speed.DownloadMbps > 0);
            Assert.True(speed.DownloadedMb > 0);
            // The upload counts only when the whole 2 MiB POST was read by the server.
            Assert.Equal(2.0, speed.UploadedMb);
            // On loopback the POST ends long before the 3 s cutoff; timed to the cutoff instead of
            // the transfer, 2 MiB would read 5.6 Mbps.
            Assert.True(speed.UploadMbps > 8, speed.UploadMbps.ToString());
            Assert.NotNull(speed.IdlePingMs);
            Assert.NotNull(speed.DownloadLoadedPingMs);
            // Loaded and idle pings were both measured, so the grade comes from their difference,
            // not from the loss-only branch.
            Assert.NotNull(lag.BufferbloatIncreaseMs);
            Assert.Equal(0, lag.PacketLossPercent);
        }
        finally
        {
            NetworkSpeedTestService.RemoteBaseAddress = null;
        }
    }

    [Fact]
    public async Task GameServerPingGivesOnePingPerTarget()
    {
        await using var server = await StandInServerHost.StartAsync();
        NetworkSpeedTestService.RemoteBaseAddress = server.BaseAddress;
        try
        {
            var entries = await NetworkSpeedTestService.PingGamingServersAsync();

            Assert.Equal(8, entries.Count);
            Assert.Equal(8, entries.Select(e => (e.GameTitle, e.Region)).Distinct().Count());
            Assert.All(entries, e =>
            {
                Assert.NotNull(e.PingMs);
                Assert.Equal(0, e.PacketLossPercent);
                Assert.DoesNotContain("потери", e.Status);
            });
        }
        finally
        {
            NetworkSpeedTestService.RemoteBaseAddress = null;
        }
    }
}
