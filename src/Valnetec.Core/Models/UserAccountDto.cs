/*
 * Maps free-form plan strings onto five plan codes, gives each code a Russian display title, and
 * defines a user account record. The account's tier flags are computed from Plan on every read.
 * The tiers nest: Ultra also counts as Pro and Lite, and Trial also counts as Pro.
 */
using System;

namespace Valnetec.Core.Models;

public static class SubscriptionPlans
{
    public const string Free = "FREE";
    public const string Lite = "LITE";
    public const string Pro = "PRO";
    public const string Ultra = "ULTRA";
    public const string Trial = "TRIAL";

    public static string NormalizePlan(string? plan)
    {
        // Null, empty or whitespace-only input counts as the free plan.
        if (string.IsNullOrWhiteSpace(plan))
            return Free;

        var normalized = plan.Trim().ToUpperInvariant();
        // Checks run in priority order on substrings, so "PRO ULTIMATE" yields ULTRA, and "TRIAL
        // PRO" yields PRO because PRO is tested before TRIAL; text matching nothing falls back to
        // FREE.
        if (normalized.Contains(Ultra) || normalized.Contains("ULTIMATE"))
            return Ultra;
        if (normalized.Contains(Pro))
            return Pro;
        if (normalized.Contains(Trial))
            return Trial;
        if (normalized.Contains(Lite))
            return Lite;

        return Free;
    }

    /// <summary>
    /// The title is chosen from the normalized code, so any unrecognized or blank input gets the
    /// FREE title.
    /// </summary>
    public static string GetLocalizedTitle(string? plan)
    {
        var normalized = NormalizePlan(plan);
        return normalized switch
        {
            Ultra => "ULTRA (Максимальный контроль)",
            Pro => "PRO (Полная оптимизация)",
            Trial => "TRIAL (Пробный PRO на 3 дня)",
            Lite => "LITE (Базовое обслуживание)",
            _ => "FREE (Бесплатная диагностика)",
        };
    }
}

public sealed record UserAccountDto
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Email { get; init; } = "";
    public string DisplayName { get; init; } = "";
    public string Plan { get; init; } = SubscriptionPlans.Free;
    public DateTime CreatedAtUtc { get; init; } = DateTime.UtcNow;
    public DateTime? SubscriptionExpiresUtc { get; init; }
    public string BoundDeviceId { get; init; } = "";
    public string BoundDeviceName { get; init; } = "";
    public string LicenseKey { get; init; } = "";
    public string Country { get; init; } = "RU";
    public string PreferredLanguage { get; init; } = "ru";
    public bool IsActive { get; init; } = true;
    public string TelegramSyncCode { get; init; } = "";
    public long? TelegramUserId { get; init; }
    public string TelegramUsername { get; init; } = "";
    public string ReferralCode { get; init; } = "";
    public string ReferredByCode { get; init; } = "";
    public int ReferralCount { get; init; } = 0;
    public string HardwareFingerprint { get; init; } = "";
    public int TrialOptimizationsUsed { get; init; } = 0;

    public bool IsUltra => "ULTRA".Equals(SubscriptionPlans.NormalizePlan(Plan), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A Trial plan passes this check as Pro, while IsTrial below still tells it apart.
    /// </summary>
    public bool IsPro => IsUltra || "PRO".Equals(SubscriptionPlans.NormalizePlan(Plan), StringComparison.OrdinalIgnoreCase) || "TRIAL".Equals(SubscriptionPlans.NormalizePlan(Plan), StringComparison.OrdinalIgnoreCase);
    public bool IsLite => IsPro || "LITE".Equals(SubscriptionPlans.NormalizePlan(Plan), StringComparison.OrdinalIgnoreCase);
    public bool IsTrial => "TRIAL".Equals(SubscriptionPlans.NormalizePlan(Plan), StringComparison.OrdinalIgnoreCase);
    public bool IsUltimate => IsUltra;
    /// <summary>
    /// Ultra accounts allow 3 connected PCs; every other plan, including Pro and Trial, allows 1.
    /// </summary>
    public int MaxConnectedPcs => IsUltra ? 3 : 1;
}
