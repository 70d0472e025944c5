/*
 * Immutable outcome of one FPS capture: whether collection was available, which process and swap
 * chain were measured, summary rates and the frame series. Optional figures stay null when not
 * produced.
 */
namespace Valnetec.Core.Models;

public sealed record FpsCaptureResult
{
    public CollectorAvailability Availability { get; init; }
    public string Detail { get; init; } = "";
    /// <summary>
    /// Source defaults to a fixed label naming the capture tool and its event source.
    /// </summary>
    public string Source { get; init; } = "PresentMon 2.6.0 / ETW";
    public int ProcessId { get; init; }
    public string Application { get; init; } = "";
    public string SwapChain { get; init; } = "";
    public double? AverageFps { get; init; }
    public double? OnePercentLowFps { get; init; }
    public double? P99FrameTimeMilliseconds { get; init; }
    /// <summary>
    /// Defaults to a shared empty array rather than null, so callers can enumerate frames without a
    /// null check.
    /// </summary>
    public IReadOnlyList<FrameTimeSample> Frames { get; init; } = Array.Empty<FrameTimeSample>();
    public string? CsvPath { get; init; }
    public bool IsDisplayTiming { get; init; }
}
