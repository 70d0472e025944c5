/*
 * Stores scan reports and string key-value preferences locally, with an explicit initialization
 * step.
 */
using Valnetec.Core.Models;

namespace Valnetec.Core.Services;

public interface ILocalStore
{
    Task InitializeAsync(CancellationToken cancellationToken = default);
    Task SaveScanAsync(ScanReport report, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns at most limit summaries; limit defaults to twenty.
    /// </summary>
    Task<IReadOnlyList<ScanSummary>> GetRecentScansAsync(int limit = 20, CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is nullable, because no scan may exist for the id.
    /// </summary>
    Task<ScanReport?> GetScanAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is nullable, because no value may be stored under the key.
    /// </summary>
    Task<string?> GetPreferenceAsync(string key, CancellationToken cancellationToken = default);
    Task SetPreferenceAsync(string key, string value, CancellationToken cancellationToken = default);
}
