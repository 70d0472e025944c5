namespace Valnetec.Core.Models;

/// <summary>
/// Internet speed test metrics with loaded latency (bufferbloat) measurements.
/// </summary>
public sealed record InternetSpeedTestResult
{
    public double DownloadMbps { get; init; }
    public double UploadMbps { get; init; }
    /// <summary>
    /// Nullable so an unmeasured ping stays distinct from a measured 0 ms; the loaded pings follow
    /// the same rule.
    /// </summary>
    public double? IdlePingMs { get; init; }
    public double? DownloadLoadedPingMs { get; init; }
    public double? UploadLoadedPingMs { get; init; }
    public double DownloadedMb { get; init; }
    public double UploadedMb { get; init; }
    public double DurationSeconds { get; init; }
    public string ServerProvider { get; init; } = "Cloudflare Edge CDN (Global Anycast)";
    /// <summary>
    /// IsSuccess defaults to true, so a result built without setting it reads as successful. A
    /// failure must set it to false explicitly.
    /// </summary>
    public bool IsSuccess { get; init; } = true;
    public string ErrorMessage { get; init; } = string.Empty;
}

/// <summary>
/// Game and network lag quality analysis, capturing min/max ping, network jitter,
/// packet loss, and bufferbloat grade.
/// </summary>
public sealed record NetworkLagQualityAudit
{
    public double? IdlePingMs { get; init; }
    public double? MinPingMs { get; init; }
    public double? MaxPingMs { get; init; }
    public double JitterMs { get; init; }
    public double PacketLossPercent { get; init; }
    /// <summary>
    /// An audit created without these set reports grade "A" with the default LagVerdict text.
    /// </summary>
    public string BufferbloatGrade { get; init; } = "A";
    public double? BufferbloatIncreaseMs { get; init; }
    public string LagVerdict { get; init; } = "Стабильное соединение без задержек";
}

/// <summary>
/// Benchmark record capturing ping and loss statistics to a game server.
/// </summary>
public sealed record GameServerBenchmarkEntry
{
    public string GameTitle { get; init; } = "";
    public string Region { get; init; } = "";
    public string Host { get; init; } = "";
    public double? PingMs { get; init; }
    public double PacketLossPercent { get; init; }
    public string Status { get; init; } = "Отлично";
}
