/*
 * Holds a token's identifiers, device, plan, features, four UTC timestamps and minimum client
 * version as one sealed record.
 */
namespace Valnetec.Core.Models;

/// <summary>
/// Record equality compares the Features array by reference, so two instances with the same
/// features in separate arrays are unequal.
/// </summary>
public sealed record LicenseClaims(
    Guid TokenId,
    Guid LicenseId,
    Guid ActivationId,
    string DeviceId,
    string Plan,
    string[] Features,
    DateTimeOffset IssuedUtc,
    DateTimeOffset RefreshAfterUtc,
    DateTimeOffset OfflineUntilUtc,
    DateTimeOffset ExpiresUtc,
    string MinimumClientVersion);
