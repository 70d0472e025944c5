/*
 * Immutable result records for five network checks (Wi-Fi, VPN and proxy, MTU, hosts file, DNS),
 * set once through init accessors and then only read. Strings default to empty text and lists to
 * empty arrays, so unset members are never null; a few members start from fixed default text or
 * numbers instead.
 */
namespace Valnetec.Core.Models;

public sealed record WifiDetailsAudit
{
    public bool HasWifiAdapter { get; init; }
    public bool IsWifiConnected { get; init; }
    public string AdapterName { get; init; } = "";
    public string Ssid { get; init; } = "";
    public string RadioType { get; init; } = "";
    public string Band { get; init; } = "";
    /// <summary>
    /// Whole number; the record itself places no limit on its range.
    /// </summary>
    public int SignalQualityPercent { get; init; }
    public int Channel { get; init; }
    public string Note { get; init; } = "";
}

public sealed record VpnAndProxyAudit
{
    public bool HasVpnActive { get; init; }
    public string VpnType { get; init; } = "Не обнаружен";
    public string VpnAdapterName { get; init; } = "";
    public string VpnIp { get; init; } = "";
    public string RoutingMode { get; init; } = "Прямое подключение (Direct)";
    public string DefaultRouteGateway { get; init; } = "";
    public bool IsSystemProxyEnabled { get; init; }
    public string SystemProxyAddress { get; init; } = "";
    public string WinHttpProxyAddress { get; init; } = "";
    public string Summary { get; init; } = "";
}

public sealed record MtuAudit
{
    /// <summary>
    /// Starts at 1500 until a measured value is assigned.
    /// </summary>
    public int InterfaceMtu { get; init; } = 1500;
    public bool IsFragmentationClean { get; init; }
    /// <summary>
    /// Null means no latency value was set, as distinct from a zero reading.
    /// </summary>
    public double? GatewayLatencyMs { get; init; }
    public double PacketLossPercent { get; init; }
    public string Verdict { get; init; } = "";
}

public sealed record HostsFileAudit
{
    public string HostsPath { get; init; } = @"C:\Windows\System32\drivers\etc\hosts";
    public int TotalLines { get; init; }
    public int ActiveEntryCount { get; init; }
    public IReadOnlyList<string> SuspiciousBlocks { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Computed on each read: true whenever no suspicious block is listed, including the default
    /// empty array.
    /// </summary>
    public bool IsClean => SuspiciousBlocks.Count == 0;
}

public sealed record DnsStackAudit
{
    public IReadOnlyList<string> ConfiguredServers { get; init; } = Array.Empty<string>();
    public double? CurrentResponseTimeMs { get; init; }
    public IReadOnlyList<DnsBenchmarkEntry> Benchmarks { get; init; } = Array.Empty<DnsBenchmarkEntry>();
    public string RecommendedProvider { get; init; } = "Cloudflare (1.1.1.1)";
    public string Verdict { get; init; } = "";
}
