namespace Valnetec.Core.Models;

/// <summary>
/// Mixes actions that change settings with read-only tools such as the traceroute and the latency
/// analyzer. Numbers are set explicitly, so reordering or inserting members leaves each existing
/// member's value unchanged: the adapter actions (0-7) come first, the tools follow.
/// </summary>
public enum NetworkOptimizationType
{
    AutoTune = 0,
    EnableUndi = 1,
    DisableUndi = 2,
    EnableEee = 3,
    DisableEee = 4,
    TweakTcp = 5,
    OptimizeDns = 6,
    SetQos = 7,
    GamingTcpTweaks = 8,
    DnsSwitcher = 9,
    BufferbloatAndDeliveryOptimization = 10,
    GameTraceroute = 11,
    ActiveProcessMonitor = 12,
    ComprehensiveOptimization = 13,
    GameQosPriority = 14,
    AutoBestDns = 15,
    DpcLatencyAnalyzer = 16,
    UltimatePerformancePlan = 17,
    SafeDebloatSystem = 18
}
