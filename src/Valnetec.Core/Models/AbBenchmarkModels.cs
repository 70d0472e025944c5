using System;
using System.Collections.Generic;

namespace Valnetec.Core.Models;

/// <summary>
/// Represents performance benchmark capture metrics for a single benchmark trial cycle in an On-Device A/B workflow.
/// </summary>
public sealed class AbBenchmarkTrial
{
    /// <summary>Sequential run number of this trial.</summary>
    public int RunNumber { get; init; }

    /// <summary>Average frames per second rendered during this trial.</summary>
    public double AvgFps { get; init; }

    /// <summary>1% low FPS representing performance stability (higher is more stable).</summary>
    public double OnePercentLowFps { get; init; }

    /// <summary>0.1% low FPS representing worst-case stability spikes.</summary>
    public double PointOnePercentLowFps { get; init; }

    /// <summary>Arithmetic mean time between frame presentations in milliseconds.</summary>
    public double AvgFrametimeMs { get; init; }

    /// <summary>50th percentile (median) frametime in milliseconds.</summary>
    public double P50FrametimeMs { get; init; }

    /// <summary>95th percentile frametime in milliseconds (high-variance input/present spikes).</summary>
    public double P95FrametimeMs { get; init; }

    /// <summary>99th percentile frametime in milliseconds (extreme stutter limits).</summary>
    public double P99FrametimeMs { get; init; }

    /// <summary>Standard deviation of frametime in milliseconds (jitter).</summary>
    public double FrametimeJitterMs { get; init; }

    /// <summary>Total frames rendered during the capture run.</summary>
    public int TotalFrames { get; init; }

    /// <summary>Duration of capture in seconds.</summary>
    public double DurationSeconds { get; init; }

    /// <summary>Array of raw frame presentation times in milliseconds for granular analysis.</summary>
    public double[] FrametimeSamples { get; init; } = Array.Empty<double>();
}

/// <summary>
/// Represents aggregated single-phase performance metrics (averaged across multiple trials).
/// </summary>
public sealed class AbPhaseResult
{
    /// <summary>Name of the phase (e.g., "Baseline" or "Optimized").</summary>
    public string PhaseName { get; init; } = "Baseline";

    /// <summary>Mean average FPS across all trials.</summary>
    public double MeanAvgFps { get; init; }

    /// <summary>Mean 1% low FPS across all trials.</summary>
    public double MeanOnePercentLow { get; init; }

    /// <summary>Mean 0.1% low FPS across all trials.</summary>
    public double MeanPointOnePercentLow { get; init; }

    /// <summary>Mean average frametime across all trials.</summary>
    public double MeanFrametimeMs { get; init; }

    /// <summary>Mean frametime jitter across all trials.</summary>
    public double MeanFrametimeJitterMs { get; init; }

    /// <summary>Standard deviation of FPS across trials for statistical significance assessment.</summary>
    public double StdDevFps { get; init; }

    /// <summary>Individual trial results.</summary>
    public List<AbBenchmarkTrial> Trials { get; init; } = new();

    /// <summary>Timestamp of phase completion.</summary>
    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// Represents the definitive A/B quantitative comparison verdict between Baseline and Optimized phases.
/// </summary>
public sealed class AbComparisonResult
{
    /// <summary>Baseline (pre-optimization) results.</summary>
    public AbPhaseResult Baseline { get; init; } = new();

    /// <summary>Optimized (post-optimization) results.</summary>
    public AbPhaseResult Optimized { get; init; } = new();

    /// <summary>Calculated percentage FPS gain: ((Optimized - Baseline) / Baseline) * 100.</summary>
    public double AvgFpsDeltaPct { get; init; }

    /// <summary>Calculated percentage 1% low gain: ((Optimized_1%Low - Baseline_1%Low) / Baseline_1%Low) * 100.</summary>
    public double OnePercentLowDeltaPct { get; init; }

    /// <summary>Calculated percentage frametime jitter reduction: ((Baseline_Jitter - Optimized_Jitter) / Baseline_Jitter) * 100.</summary>
    public double JitterReductionPct { get; init; }

    /// <summary>Quantitative verdict: "Better", "Worse", or "Neutral".</summary>
    public string Verdict { get; init; } = "Neutral";

    /// <summary>Human-readable summary of the comparison verdict.</summary>
    public string SummaryText { get; init; } = "";

    /// <summary>Rollback recommendation flag: True if Optimized FPS or Stability is significantly worse than Baseline.</summary>
    public bool RollbackRecommended { get; init; }

    /// <summary>Action ID of the optimization to roll back if recommended.</summary>
    public string? RollbackActionId { get; init; }
}
