namespace Valnetec.Core.Models;

/// <summary>
/// Numbers are set explicitly, so reordering or inserting members leaves each existing member's
/// value unchanged.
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
    SetQos = 7
}

public enum AdapterOptimizationVerdict
{
    ReadyForActivation = 0,
    AlreadySafe = 1,
    Review = 2
}

public enum MacPolicyVerdict
{
    Unknown = 0,
    Reset = 1,
    Random = 2,
    StickyRisk = 3
}

public enum AuditFindingSeverity
{
    Good = 0,
    Info = 1,
    Warning = 2,
    PreviewOnly = 3
}
