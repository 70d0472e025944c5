/*
 * Immutable snapshot of a running FPS capture, with optional live rate and frame data.
 */
namespace Valnetec.Core.Models;

public sealed record FpsCaptureProgress(
    int SecondsElapsed,
    string Message,
    double? CurrentFps = null,
    double? OnePercentLowFps = null,
    IReadOnlyList<FrameTimeSample>? Frames = null);
