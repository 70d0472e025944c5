/*
 * Declares verdict and severity enums with explicit values starting at zero, so the first member
 * of each is its default.
 */
namespace Valnetec.Core.Models;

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
    PreviewOnly = 3,
    Critical = 4
}
