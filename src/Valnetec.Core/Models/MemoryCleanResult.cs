/*
 * Reports a memory clean run: success, bytes freed, how many processes were cleaned, whether the
 * standby list was purged, and a summary.
 */
using System.Globalization;
namespace Valnetec.Core.Models;

public sealed record MemoryCleanResult(
    bool Succeeded,
    long FreedBytes,
    int ProcessesCleanedCount,
    bool StandbyListPurged,
    string Summary)
{
    public double FreedMegabytes => FreedBytes / (1024.0 * 1024.0);
    public double FreedGigabytes => FreedBytes / (1024.0 * 1024.0 * 1024.0);

    /// <summary>
    /// Megabytes show no decimals here, so 536870912 bytes gives 512. Invariant culture keeps a dot
    /// as the gigabyte decimal separator.
    /// </summary>
    public string FormattedSize => FreedGigabytes >= 1.0
        ? string.Create(CultureInfo.InvariantCulture, $"{FreedGigabytes:F2} ГБ")
        : string.Create(CultureInfo.InvariantCulture, $"{FreedMegabytes:F0} МБ");
}
