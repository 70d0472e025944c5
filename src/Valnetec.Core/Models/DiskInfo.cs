namespace Valnetec.Core.Models;

/// <summary>
/// Логический том с ёмкостью. DriveType хранит имя System.IO.DriveType ("Fixed", "Removable",
/// "Network"), потому что правила сравнивают его как строку.
/// </summary>
public sealed record DiskInfo
{
    public string Name { get; init; } = "";
    public string FileSystem { get; init; } = "";
    public string DriveType { get; init; } = "";
    public long TotalBytes { get; init; }
    public long FreeBytes { get; init; }
    public bool IsSystem { get; init; }
    /// <summary>
    /// Null means the VolumeDirty flag was not read; only an explicit true is reported.
    /// </summary>
    public bool? IsDirty { get; init; }

    /// <summary>
    /// Computed from the two sizes, so it is not stored; an empty or unready volume reads 0.
    /// </summary>
    public double FreePercent => TotalBytes <= 0 ? 0 : 100.0 * FreeBytes / TotalBytes;
}
