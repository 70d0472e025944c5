/*
 * Immutable outcome of a power scheme change, holding init-only flags, scheme names and GUIDs, a
 * message and the applied tweaks, with computed aliases that read three of those values.
 */
using System;
using System.Collections.Generic;

namespace Valnetec.Core.Models;

public sealed record PowerSchemeResult
{
    public bool Succeeded { get; init; }
    public string ActiveSchemeName { get; init; } = "";
    public string ActiveSchemeGuid { get; init; } = "";
    public string PreviousSchemeGuid { get; init; } = "";
    public bool IsUltimatePerformanceActive { get; init; }
    public bool CoreParkingDisabled { get; init; }
    public string Message { get; init; } = "";
    /// <summary>
    /// An unset list reads as empty rather than null.
    /// </summary>
    public IReadOnlyList<string> AppliedTweaks { get; init; } = Array.Empty<string>();

    // Compatibility aliases
    public bool Success => Succeeded;
    public string Summary => Message;
    public IReadOnlyList<string> ExecutionLog => AppliedTweaks;
}
