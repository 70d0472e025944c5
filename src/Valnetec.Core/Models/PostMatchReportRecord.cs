using System;

namespace Valnetec.Core.Models;

/// <summary>
/// Represents a comprehensive post-match session report record for cloud metrics syncing.
/// Matches the { telegramUserId?, gameName, processName, durationSeconds, avgFps, onePercentLowFps, maxCpuTemp?, maxGpuTemp?, stabilityRating, completedUtc } schema.
/// </summary>
public sealed record PostMatchReportRecord(
    long? TelegramUserId,
    string GameName,
    string ProcessName,
    int DurationSeconds,
    int AvgFps,
    int OnePercentLowFps,
    double? MaxCpuTemp,
    double? MaxGpuTemp,
    string StabilityRating,
    DateTime CompletedUtc,
    string? DeviceId = null,
    string? Email = null
);
