namespace Valnetec.Core.Models;

/// <summary>
/// Licence state shown to the user. Plan is empty and the dates are null when no verified claims
/// exist.
/// </summary>
public sealed record LicenseStatus(
    LicenseState State,
    string Plan,
    DateTimeOffset? ExpiresUtc,
    DateTimeOffset? OfflineUntilUtc,
    string[] Features,
    string Message);
