/*
 * Immutable record of boot-configuration timer settings, plus display text.
 */
namespace Valnetec.Core.Models;

public sealed record BcdTimerAuditResult
{
    public bool? UsePlatformClock { get; init; }
    public bool? DisableDynamicTick { get; init; }
    public string TscSyncPolicy { get; init; }
    
    /// <summary>
    /// Null in either flag yields false, so both settings must be explicitly present.
    /// </summary>
    public bool IsOptimized => UsePlatformClock == false && DisableDynamicTick == true;
    
    public string StatusText { get; init; } = "";
    public string Summary { get; init; } = "";
}
