namespace Valnetec.Core.Models;

/// <summary>
/// Free is the zero value, so an unset state grants no Professional entitlement while local
/// diagnostics stay available.
/// </summary>
public enum LicenseState
{
    /// <summary>No cached entitlement exists, but local diagnostics remain available.</summary>
    Free,
    /// <summary>A cryptographically verified, unexpired Professional entitlement is active.</summary>
    Active,
    /// <summary>Online revalidation is overdue; an offline grace period is running.</summary>
    Grace,
    /// <summary>The current active period or grace period has ended.</summary>
    Expired,
    /// <summary>The server explicitly denied or ended this device's grant.</summary>
    Revoked,
    /// <summary>The paid service is not configured for this build.</summary>
    Unavailable,
    /// <summary>A local request could not be formed.</summary>
    Invalid,
    /// <summary>The cached entitlement failed signature or device-binding checks.</summary>
    Untrusted,
    /// <summary>The licence could not be checked, or the offline period has run out.</summary>
    Error
}
