/*
 * Immutable record of scheduler priority values and display text; unset properties keep their
 * defaults.
 */
using System;

namespace Valnetec.Core.Models;

public sealed record MmcssAuditResult
{
    public int GpuPriority { get; init; } = 8;
    public int Priority { get; init; } = 2;
    public string SchedulingCategory { get; init; } = "Medium";
    public string SfioPriority { get; init; } = "Normal";
    
    /// <summary>
    /// The defaults (2, Medium) give false, and GpuPriority and SfioPriority never affect it.
    /// </summary>
    public bool IsOptimized => Priority >= 6 && SchedulingCategory.Equals("High", StringComparison.OrdinalIgnoreCase);
    
    public string StatusText { get; init; } = "";
    public string Summary { get; init; } = "";
}
