/*
 * Holds the outcome of a cleanup run: success flag, deleted file count, freed bytes, summary text
 * and per-category detail lines.
 */
using System.Collections.Generic;
using System.Globalization;
namespace Valnetec.Core.Models;

public sealed record DeepShaderCleanResult(
    bool Succeeded,
    int DeletedFilesCount,
    long FreedBytes,
    string Summary,
    IReadOnlyList<string> CategoryDetails)
{
    public double FreedMegabytes => FreedBytes / (1024.0 * 1024.0);
    public double FreedGigabytes => FreedBytes / (1024.0 * 1024.0 * 1024.0);

    /// <summary>
    /// Gigabytes with two decimals are used from exactly 1073741824 bytes. Below that, megabytes
    /// with one decimal are shown, so 5242880 bytes gives 5.0.
    /// </summary>
    public string FormattedSize => FreedGigabytes >= 1.0
        ? string.Create(CultureInfo.InvariantCulture, $"{FreedGigabytes:F2} ГБ")
        : string.Create(CultureInfo.InvariantCulture, $"{FreedMegabytes:F1} МБ");
}
