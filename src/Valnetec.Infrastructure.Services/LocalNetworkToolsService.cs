/*
 * Holds the results of local network checks as immutable records: a health snapshot whose
 * properties default to empty values, and a success flag with a message for actions.
 */
using System.Net.NetworkInformation;
using Valnetec.Core.Models;

namespace Valnetec.Infrastructure.Services;

public sealed record LocalNetworkHealthSnapshot
{
    /// <summary>
    /// Set from the local clock when the record is created, unless an initializer supplies another
    /// time.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.Now;
    public string GatewayIp { get; init; } = "";
    public PingSeriesResult? GatewayPing { get; init; }
    public bool IsVpnActive { get; init; }
    public string VpnAdapterName { get; init; } = "";
    public string VpnIp { get; init; } = "";
    public string PhysicalAdapterName { get; init; } = "";
    public string PhysicalAdapterType { get; init; } = "";
    public double LinkSpeedMbps { get; init; }
    /// <summary>
    /// The lists default to empty arrays, so callers can enumerate them without a null check.
    /// </summary>
    public IReadOnlyList<string> DnsServers { get; init; } = Array.Empty<string>();
    public IReadOnlyList<DnsBenchmarkEntry> DnsBenchmarks { get; init; } = Array.Empty<DnsBenchmarkEntry>();
    public IReadOnlyList<GameServerPingEntry> GamePings { get; init; } = Array.Empty<GameServerPingEntry>();
    public string OverallStatus { get; init; } = "Не определено";
    public string StatusBadgeColor { get; init; } = "#2B8A3E";
    public string Verdict { get; init; } = "";
    public IReadOnlyList<string> Recommendations { get; init; } = Array.Empty<string>();
}

/// <summary>
/// Positional record, so equality compares Succeeded and Message by value.
/// </summary>
public sealed record NetworkActionResult(bool Succeeded, string Message);
