/*
 * Manages the licence client's settings, its status, activation with a code and deactivation.
 */
using Valnetec.Core.Models;

namespace Valnetec.Core.Services;

public interface ILicensingService
{
    Task<LicenseClientSettings> GetSettingsAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Settings are saved on their own path, and saving returns no status.
    /// </summary>
    Task SaveSettingsAsync(
        LicenseClientSettings settings,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// refresh defaults to false.
    /// </summary>
    Task<LicenseStatus> GetStatusAsync(
        bool refresh = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Activation returns the resulting status.
    /// </summary>
    Task<LicenseStatus> ActivateAsync(
        string code,
        CancellationToken cancellationToken = default);

    Task DeactivateAsync(CancellationToken cancellationToken = default);
}
