/*
 * Builds a performance passport from a scan report, with optional context and name.
 */
using Valnetec.Core.Models;

namespace Valnetec.Core.Services;

public interface IPerformancePassportBuilder
{
    PerformancePassport FromScanReport(
        ScanReport report,
        PerformancePassportContext? context = null,
        string? name = null);
}
