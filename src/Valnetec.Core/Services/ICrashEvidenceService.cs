/*
 * Collects crash evidence from the machine, then pairs crash events with dump files.
 */
using Valnetec.Core.Models;

namespace Valnetec.Core.Services;

public interface ICrashEvidenceService
{
    Task<CrashEvidenceInventory> CollectAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// A null maximumDifference leaves the allowed time gap to the implementation.
    /// </summary>
    CrashEvidenceCorrelationReport Correlate(
        IEnumerable<CrashEvidenceEvent> events,
        IEnumerable<CrashDumpArtifact> artifacts,
        TimeSpan? maximumDifference = null);
}
