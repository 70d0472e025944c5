/*
 * An immutable snapshot of DPC latency measurements in microseconds, with rating text, a badge
 * color, optional Windows counter percentages and detected culprit drivers. Jitter is derived from
 * the peak and average values.
 */
using System;
using System.Collections.Generic;

namespace Valnetec.Core.Models;

public sealed record DpcLatencySnapshot
{
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.Now;
    public double CurrentLatencyUs { get; init; }
    public double PeakLatencyUs { get; init; }
    public double AverageLatencyUs { get; init; }
    /// <summary>
    /// Peak minus average, with a floor of zero: a peak of 120 and an average of 40 gives 80, while
    /// a peak of 30 and an average of 40 gives 0.
    /// </summary>
    public double JitterUs => Math.Max(0.0, PeakLatencyUs - AverageLatencyUs);
    public int SampleCount { get; init; } = 300;
    public string Rating { get; init; } = "Идеально";
    public string StatusBadgeColor { get; init; } = "#2B8A3E";
    public string Verdict { get; init; } = "";
    /// <summary>Null when the Windows counters could not be read.</summary>
    public double? DpcPercentTime { get; init; }
    public double? InterruptPercentTime { get; init; }
    public IReadOnlyList<string> CulpritDriversDetected { get; init; } = [];


    /// <summary>
    /// These four properties are read-only aliases that return the short-named values, so they have
    /// no storage of their own.
    /// </summary>
    public double PeakLatencyMicroseconds => PeakLatencyUs;
    public double AverageLatencyMicroseconds => AverageLatencyUs;
    public double JitterMicroseconds => JitterUs;
    public IReadOnlyList<string> CulpritDrivers => CulpritDriversDetected;
}
