/*
 * Prepares a local INF package for a driver, and exports the installed driver as a backup.
 */
using Valnetec.Core.Models;

namespace Valnetec.Core.Services;

public interface IDriverPackageService
{
    Task<DriverPackagePreview> PrepareAsync(
        DriverEntry driver,
        string localInfPath,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// A null destinationParent leaves the backup location to the implementation.
    /// </summary>
    Task<DriverBackupResult> ExportInstalledAsync(
        DriverEntry driver,
        string? destinationParent = null,
        CancellationToken cancellationToken = default);
}
