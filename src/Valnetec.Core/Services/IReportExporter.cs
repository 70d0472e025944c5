/*
 * Writes one scan report to the given file path.
 */
using Valnetec.Core.Models;

namespace Valnetec.Core.Services;

public interface IReportExporter
{
    Task ExportAsync(ScanReport report, string path, CancellationToken cancellationToken = default);
}
