/*
 * Reads system state for diagnostics: a snapshot, startup items, drivers, and a full scan that can
 * report progress.
 */
using Valnetec.Core.Models;

namespace Valnetec.Core.Services;

public interface IDiagnosticsService
{
    Task<SystemSnapshot> GetSnapshotAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Startup items are offered two ways: as an inventory object and as a plain list.
    /// </summary>
    Task<StartupInventory> GetStartupInventoryAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<StartupEntry>> GetStartupEntriesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DriverEntry>> GetDriversAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Progress is optional; pass null when no updates are needed.
    /// </summary>
    Task<ScanReport> ScanAsync(IProgress<ScanProgress>? progress = null, CancellationToken cancellationToken = default);
}
