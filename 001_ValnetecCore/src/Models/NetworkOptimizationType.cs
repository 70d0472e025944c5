namespace Valnetec.Core.Models;

/// <summary>
/// Mixes actions that change settings with read-only tools such as the traceroute and the latency
/// analyzer.
/// </summary>
public enum NetworkOptimizationType
{
    GamingTcpTweaks,
    DnsSwitcher,
    BufferbloatAndDeliveryOptimization,
    GameTraceroute,
    ActiveProcessMonitor,
    ComprehensiveOptimization,
    GameQosPriority,
    AutoBestDns,
    DpcLatencyAnalyzer,
    UltimatePerformancePlan,
    SafeDebloatSystem
}
