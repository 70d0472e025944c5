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

/// <summary>
/// Account is set only on success; a refusal carries just the message to show.
/// </summary>
public sealed record AuthResponse(bool Success, string Message, UserAccountDto? Account = null);

/// <summary>
/// Device fields, country, language and referral code default to null, like AuthLoginRequest's
/// device fields.
/// </summary>
public sealed record AuthRegisterRequest(
    string Email,
    string Password,
    string DisplayName,
    string? DeviceId = null,
    string? DeviceName = null,
    string? Country = null,
    string? PreferredLanguage = null,
    string? ReferralCode = null);

/// <summary>
/// Account is null unless a purchase changed the plan.
/// </summary>
public sealed record PurchaseSubscriptionResponse(bool Success, string Message, string Plan, UserAccountDto? Account = null);

public sealed record TelegramUnlinkRequest(long TelegramUserId);
