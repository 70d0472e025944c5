/*
 * Holds the immutable outcome of a debloat run, with its change log available both as raw lines
 * and parsed into per-line results.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valnetec.Core.Models;

public sealed record DebloatExecutionResult
{
    public bool Succeeded { get; init; }
    public int ItemsAppliedCount { get; init; }
    public string Summary { get; init; } = "";
    public IReadOnlyList<string> ChangesLog { get; init; } = Array.Empty<string>();
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.Now;
    public bool Success => Succeeded;
    
    public IReadOnlyList<string> ExecutionLog => ChangesLog;

    /// <summary>
    /// This list is rebuilt on every access. Key is the text before the first colon with leading
    /// markers and spaces trimmed, so "✓ Telemetry: off" gives "Telemetry". A line containing ✗ or
    /// "Ошибка" is marked failed.
    /// </summary>
    public IReadOnlyList<(string Key, bool Success, string Message)> Results => 
        ChangesLog.Select(c => 
        (
            Key: c.Split(':')[0].TrimStart('✓', '✗', 'ℹ', '•', ' '), 
            Success: !c.Contains("Ошибка") && !c.Contains("✗"), 
            Message: c
        )).ToList();
}
