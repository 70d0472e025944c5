/*
 * Immutable record of virtualization-security and hypervisor flags with display text; the booleans
 * default to false and the strings to empty.
 */
namespace Valnetec.Core.Models;

public sealed record VbsHvciAuditResult
{
    public bool IsVbsEnabled { get; init; }
    public bool IsHvciEnabled { get; init; }
    public bool IsHypervisorPresent { get; init; }
    
    public string StatusText { get; init; } = "";
    public string PerformanceVerdict { get; init; } = "";
    public string Recommendation { get; init; } = "";
}
