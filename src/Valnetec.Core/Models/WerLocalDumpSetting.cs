namespace Valnetec.Core.Models;

/// <summary>
/// Конфигурация Windows Error Reporting LocalDumps для одного приложения или HKLM default key.
/// </summary>
public sealed record WerLocalDumpSetting
{
    public string Scope { get; init; } = "";

    public string RegistryPath { get; init; } = "";

    /// <summary>
    /// ApplicationName and DumpFolder have no initializer, so unlike the other strings they default
    /// to null and need null checks.
    /// </summary>
    public string ApplicationName { get; init; }

    public string DumpFolder { get; init; }

    public int? DumpCount { get; init; }

    public uint? DumpType { get; init; }

    public uint? CustomDumpFlags { get; init; }

    public CollectorAvailability Availability { get; init; }

    public string Detail { get; init; } = "";
}
