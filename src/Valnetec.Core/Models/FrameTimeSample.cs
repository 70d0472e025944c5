/*
 * Pairs a frame's timestamp in seconds with its frame time in milliseconds.
 */
namespace Valnetec.Core.Models;

public sealed record FrameTimeSample(
    double TimeSeconds,
    double FrameTimeMilliseconds);
