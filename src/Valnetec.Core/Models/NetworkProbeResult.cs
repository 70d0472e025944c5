/*
 * Immutable records for one network probe's outcome: a DNS lookup, an HTTPS request, and ping
 * series to a remote target and optionally a gateway, each with timings and a text detail.
 */
namespace Valnetec.Core.Models;

public sealed record PingSeriesResult
{
    public string Target { get; init; } = "";

    public string Detail { get; init; } = "";

    public IReadOnlyList<PingObservation> Samples { get; init; } =
        Array.Empty<PingObservation>();

    /// <summary>
    /// Nullable so that an absent statistic stays distinct from a real 0 ms reading.
    /// </summary>
    public double? MedianMilliseconds { get; init; }

    public double? P95Milliseconds { get; init; }

    public double? JitterMilliseconds { get; init; }

    public double NoResponsePercent { get; init; }
}

public sealed record NetworkProbeResult
{
    /// <summary>
    /// Defaults to the UTC instant when the record is constructed, unless it is set explicitly.
    /// </summary>
    public DateTimeOffset CompletedAt { get; init; } =
        DateTimeOffset.UtcNow;

    public string DnsHost { get; init; } = "";

    public IReadOnlyList<string> DnsAddresses { get; init; } =
        Array.Empty<string>();

    public double? DnsMilliseconds { get; init; }

    public string DnsDetail { get; init; } = "";

    public string HttpsUrl { get; init; } = "";

    public int? HttpStatusCode { get; init; }

    public double? HttpsMilliseconds { get; init; }

    public string HttpsDetail { get; init; } = "";

    public PingSeriesResult Remote { get; init; } = new();

    /// <summary>
    /// Null means there is no gateway series, whereas Remote defaults to an empty series.
    /// </summary>
    public PingSeriesResult? Gateway { get; init; }

    public IReadOnlyList<string> Notes { get; init; } =
        Array.Empty<string>();
}
