/*
 * Holds the results of one network audit as an immutable record. Each section starts as an empty
 * instance or empty list, so readers need no null checks unless a caller sets a property to null.
 */
using System;
using System.Collections.Generic;

namespace Valnetec.Core.Models;

public sealed record DeepNetworkAuditReport
{
    /// <summary>
    /// Defaults to the local time and offset at the moment the record is created, unless an
    /// initializer sets it.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.Now;

    /// <summary>
    /// Starts at 100 with a fixed badge color, so a report nobody has scored shows the full score.
    /// </summary>
    public int OverallScore { get; init; } = 100;

    public string OverallBadgeColor { get; init; } = "#2B8A3E";

    public string OverallVerdict { get; init; } = "";

    public PhysicalAdapterAudit PrimaryAdapter { get; init; } = new();

    public WifiDetailsAudit WifiDetails { get; init; } = new();

    public VpnAndProxyAudit VpnAndProxy { get; init; } = new();

    public MtuAudit Mtu { get; init; } = new();

    public HostsFileAudit HostsFile { get; init; } = new();

    public DnsStackAudit Dns { get; init; } = new();

    public IReadOnlyList<GamePlatformReachability> GamePlatforms { get; init; } = Array.Empty<GamePlatformReachability>();

    public InternetSpeedTestResult SpeedTest { get; init; } = new();

    public NetworkLagQualityAudit LagQuality { get; init; } = new();

    public IReadOnlyList<GameServerBenchmarkEntry> GameServers { get; init; } = Array.Empty<GameServerBenchmarkEntry>();

    public WindowsAdapterSettingsAudit WindowsAdapterSettings { get; init; } = new();

    /// <summary>
    /// Init-only setters mean a report is filled once, through object initializers or
    /// with-expressions.
    /// </summary>
    public IReadOnlyList<NetworkAuditFinding> Findings { get; init; } = Array.Empty<NetworkAuditFinding>();
}
