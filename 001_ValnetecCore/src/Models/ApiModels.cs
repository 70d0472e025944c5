namespace Valnetec.Core.Models;

public sealed record ActivateTrialRequest(string Email, string HardwareFingerprint, string? DeviceId = null, string? DeviceName = null);

/// <summary>
/// AllowedOptimizations is 3 whenever the caller omits it; ExpiresUtc stays null unless given, so a
/// failed activation need not set it.
/// </summary>
public sealed record ActivateTrialResponse(bool Success, string Message, DateTime? ExpiresUtc = null, int AllowedOptimizations = 3);

public sealed record UpdateCheckResponse(string CurrentVersion, string LatestVersion, bool UpdateAvailable, string DownloadUrl, string? Changelog = null, bool IsMandatory = false);
/// <summary>
/// TargetPlan null means no plan filter is passed.
/// </summary>
public sealed record TelegramBroadcastRequest(string Message, string? TargetPlan = null, bool UpdateKeyboards = true);
