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
            Assert.NotNull(speed.IdlePingMs);
            Assert.NotNull(speed.DownloadLoadedPingMs);
            // Loaded and idle pings were both measured, so the grade comes from their difference,
            // not from the loss-only branch.
            Assert.NotNull(lag.BufferbloatIncreaseMs);
            Assert.True(lag.BufferbloatIncreaseMs >= 0);
            Assert.Contains(lag.BufferbloatGrade, new[] { "A+", "A", "B", "C", "D", "F" });
            Assert.NotEqual("Задержка в пределах нормы.", lag.LagVerdict);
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
