/*
 * Immutable result of an automatic DNS pick: the winning provider, its addresses and latency,
 * every benchmark tried, and a message, plus derived text for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valnetec.Core.Models;

public sealed record AutoDnsResult
{
    public bool Succeeded { get; init; }
    public string WinningProvider { get; init; } = "";
    public string PrimaryIp { get; init; } = "";
    public string SecondaryIp { get; init; } = "";
    public double WinningLatencyMs { get; init; }
    public IReadOnlyList<DnsBenchmarkEntry> AllTestedBenchmarks { get; init; } = Array.Empty<DnsBenchmarkEntry>();
    public string Message { get; init; } = "";

    public string SummaryMessage => Message;

    /// <summary>
    /// Rebuilt on each read: one line per benchmark, showing latency to at most one decimal (12.34
    /// gives "12.3 ms") or a fixed label when it is null, then Message as the last line.
    /// </summary>
    public IReadOnlyList<string> ExecutionLog =>
        AllTestedBenchmarks.Select(b => $"{b.ProviderName} ({b.ServerIp}): {(b.LatencyMs.HasValue ? $"{b.LatencyMs.Value:0.#} ms" : "недоступен")}")
                           .Concat(new[] { Message }).ToList();
}
