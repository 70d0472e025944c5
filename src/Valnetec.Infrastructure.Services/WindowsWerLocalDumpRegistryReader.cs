/*
 * Reads the Windows Error Reporting LocalDumps key under HKLM and its per-application subkeys
 * without writing to them. It reads each registry view the OS offers and turns every key into a
 * WerLocalDumpSetting, plus one overall CollectorStatus. Read walks the 64-bit view and then the
 * 32-bit view (only the 32-bit one on a 32-bit OS), reads the global key through ReadSetting, and
 * then reads up to MaxApplicationKeys application subkeys. Expected registry exceptions are caught
 * per view, per subkey and per value read, and are counted as failures instead of being thrown.
 * The typed value readers return null for absent or differently typed values, and the failure
 * count and truncation flag together decide Ok, Partial or Unavailable.
 */
#pragma warning disable CA1416

using System.Security;

using Valnetec.Core.Models;

using Microsoft.Win32;

namespace Valnetec.Infrastructure.Services;

/// <summary>
/// Выполняет только чтение представленной конфигурации Windows WER LocalDumps.
/// </summary>
public sealed class WindowsWerLocalDumpRegistryReader : IWerLocalDumpRegistryReader
{
    /// <summary>
    /// Relative to the LocalMachine base key opened in Read. It is also the text reused, with the
    /// scope prefix, in every reported RegistryPath.
    /// </summary>
    private const string LocalDumpsPath = @"SOFTWARE\Microsoft\Windows\Windows Error Reporting\LocalDumps";
    /// <summary>
    /// Per-view cap on application subkeys. Names past the first 128 returned by GetSubKeyNames are
    /// never opened.
    /// </summary>
    private const int MaxApplicationKeys = 128;

    public LocalDumpRegistryReadResult Read(CancellationToken cancellationToken = default)
    {
        var settings = new List<WerLocalDumpSetting>();
        var inspectedViews = 0;
        var viewFailures = 0;
        var reachedApplicationLimit = false;

        // Both views are read on a 64-bit OS because the 32-bit and 64-bit views can hold
        // different LocalDumps keys. Each view's settings carry their own scope label.
        var views = Environment.Is64BitOperatingSystem
            ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
            : new[] { RegistryView.Registry32 };

        foreach (var view in views)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                using var localDumps = hklm.OpenSubKey(LocalDumpsPath, writable: false);
                // Counted once the base key and the LocalDumps open have not thrown, even if the
                // key is missing. If the key is absent in every view, the result is Ok with zero
                // settings and the "keys not found" detail.
                inspectedViews++;
                if (localDumps is null)
                {
                    continue;
                }

                var scope = ViewScope(view);
                // The global setting is added even when it is Unavailable, so the output shows it
                // as unreadable instead of omitting it.
                var globalSetting = ReadSetting(localDumps, scope, LocalDumpsPath, applicationName: null);
                if (globalSetting.Availability != CollectorAvailability.Ok)
                {
                    viewFailures++;
                }

                settings.Add(globalSetting);

                string[] applicationNames;
                try
                {
                    applicationNames = localDumps.GetSubKeyNames();
                }
                catch (Exception ex) when (IsExpectedRegistryFailure(ex))
                {
                    viewFailures++;
                    continue;
                }

                // Example: 130 subkeys means the first 128 are read, the other 2 are skipped, and
                // the flag forces at least Partial.
                if (applicationNames.Length > MaxApplicationKeys)
                {
                    reachedApplicationLimit = true;
                }

                foreach (var applicationName in applicationNames.Take(MaxApplicationKeys))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Built only for reporting; the subkey itself is opened by name relative to
                    // localDumps.
                    var path = LocalDumpsPath + "\\" + applicationName;
                    try
                    {
                        using var applicationKey = localDumps.OpenSubKey(applicationName, writable: false);
                        // OpenSubKey gives null when the name listed a moment earlier can no
                        // longer be opened as a subkey.
                        if (applicationKey is null)
                        {
                            viewFailures++;
                            settings.Add(InaccessibleSetting(
                                scope,
                                path,
                                applicationName,
                                "Ключ исчез или недоступен во время read-only инвентаризации; значения не прочитаны."));
                            continue;
                        }

                        var setting = ReadSetting(applicationKey, scope, path, applicationName);
                        if (setting.Availability != CollectorAvailability.Ok)
                        {
                            viewFailures++;
                        }

                        settings.Add(setting);
                    }
                    catch (Exception ex) when (IsExpectedRegistryFailure(ex))
                    {
                        viewFailures++;
                        settings.Add(InaccessibleSetting(
                            scope,
                            path,
                            applicationName,
                            "Ключ недоступен для чтения; значения не прочитаны. " + RegistryFailureDetail(ex)));
                    }
                }
            }
            catch (Exception ex) when (IsExpectedRegistryFailure(ex))
            {
                viewFailures++;
            }
        }

        // Example: one view throws at OpenBaseKey and the other reads cleanly, giving viewFailures
        // 1 and inspectedViews 1, so the result is Partial. If both throw before being counted,
        // inspectedViews is 0 and the result is Unavailable.
        var availability = viewFailures == 0 && !reachedApplicationLimit
            ? CollectorAvailability.Ok
            : inspectedViews > 0
                ? CollectorAvailability.Partial
                : CollectorAvailability.Unavailable;

        // Partial caused only by the cap gets its own wording. Any failure falls to the general
        // Partial text.
        var detail = availability switch
        {
            CollectorAvailability.Ok when settings.Count == 0 =>
                "HKLM WER LocalDumps доступен в проверенных представлениях реестра, но ключи конфигурации не найдены.",
            CollectorAvailability.Ok =>
                "Прочитаны глобальные и ограниченное число application-specific ключей HKLM WER LocalDumps в доступных 32/64-битных представлениях. Значения не изменялись.",
            CollectorAvailability.Partial when reachedApplicationLimit && viewFailures == 0 =>
                "Инвентарь HKLM WER LocalDumps намеренно ограничен; доступные значения показаны, другие ключи не читались и не считаются отсутствующими.",
            CollectorAvailability.Partial =>
                "Часть HKLM WER LocalDumps недоступна; доступные значения показаны, недоступные не считаются отсутствующими.",
            _ =>
                "HKLM WER LocalDumps недоступен для чтения; конфигурация не определена."
        };
        // Appended whichever branch was chosen, so truncation is reported even when failures also
        // made the result Partial.
        if (reachedApplicationLimit)
        {
            detail += $" Инвентарь ограничен {MaxApplicationKeys} application-specific ключами; другие ключи не читались.";
        }

        return new LocalDumpRegistryReadResult(
            settings,
            new CollectorStatus("wer-localdumps", "Конфигурация WER LocalDumps", availability, detail));
    }

    /// <summary>
    /// All four values are read before the setting is built. A failure on any read returns an
    /// Unavailable setting without any of the values already read.
    /// </summary>
    private static WerLocalDumpSetting ReadSetting(
        RegistryKey key,
        string scope,
        string path,
        string? applicationName)
    {
        try
        {
            var dumpFolder = ReadString(key, "DumpFolder");
            var dumpCount = ReadInt32(key, "DumpCount");
            var dumpType = ReadUInt32(key, "DumpType");
            var customDumpFlags = ReadUInt32(key, "CustomDumpFlags");
            return new WerLocalDumpSetting
            {
                Scope = scope,
                RegistryPath = scope + "\\" + path,
                ApplicationName = applicationName,
                DumpFolder = dumpFolder,
                DumpCount = dumpCount,
                DumpType = dumpType,
                CustomDumpFlags = customDumpFlags,
                Availability = CollectorAvailability.Ok,
                Detail = BuildSettingDetail(applicationName, dumpFolder, dumpCount, dumpType, customDumpFlags)
            };
        }
        catch (Exception ex) when (IsExpectedRegistryFailure(ex))
        {
            return InaccessibleSetting(
                scope,
                path,
                applicationName,
                "Значения ключа недоступны; не прочитаны. " + RegistryFailureDetail(ex));
        }
    }

    /// <summary>
    /// Used for keys whose values were not read. DumpFolder, DumpCount, DumpType and
    /// CustomDumpFlags keep their initializer defaults.
    /// </summary>
    private static WerLocalDumpSetting InaccessibleSetting(
        string scope,
        string path,
        string? applicationName,
        string detail)
    {
        return new WerLocalDumpSetting
        {
            Scope = scope,
            RegistryPath = scope + "\\" + path,
            ApplicationName = applicationName,
            Availability = CollectorAvailability.Unavailable,
            Detail = detail
        };
    }

    private static string BuildSettingDetail(
        string? applicationName,
        string? dumpFolder,
        int? dumpCount,
        uint? dumpType,
        uint? customDumpFlags)
    {
        var subject = applicationName is null ? "Глобальный ключ LocalDumps" : "Ключ приложения " + applicationName;
        // Only whether a folder is set is reported, never the path. A whitespace-only value counts
        // as not set.
        var folder = string.IsNullOrWhiteSpace(dumpFolder) ? "DumpFolder не задан" : "DumpFolder задан локально (путь скрыт)";
        var count = dumpCount is null ? "DumpCount не задан" : $"DumpCount: {dumpCount}";
        // Labels for 0, 1 and 2 come from this switch. Any other number, for example 5, is shown
        // as an unknown value.
        var type = dumpType switch
        {
            null => "DumpType не задан",
            0 => "DumpType: 0 (custom)",
            1 => "DumpType: 1 (mini)",
            2 => "DumpType: 2 (full)",
            _ => $"DumpType: {dumpType} (неизвестное значение)"
        };
        // X8 pads to eight hex digits; for example, 6 becomes 0x00000006.
        var flags = customDumpFlags is null ? "CustomDumpFlags не задан" : $"CustomDumpFlags: 0x{customDumpFlags:X8}";
        return $"{subject}. {folder}; {count}; {type}; {flags}. Эффективные значения для процесса не вычисляются: ключ приложения может переопределять глобальные параметры.";
    }

    private static string? ReadString(RegistryKey key, string name)
    {
        // DoNotExpandEnvironmentNames returns expandable strings with their %NAME% tokens left
        // unexpanded. Non-string values become null through the as cast.
        return key.GetValue(
            name,
            defaultValue: null,
            RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
    }

    private static int? ReadInt32(RegistryKey key, string name)
    {
        var value = key.GetValue(name, defaultValue: null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // GetValue returns REG_DWORD data as int. A uint is accepted only if it fits in int, and
        // any other type, such as a string or a QWORD long, gives null.
        return value switch
        {
            int intValue => intValue,
            uint unsignedValue when unsignedValue <= int.MaxValue => (int)unsignedValue,
            _ => null
        };
    }

    private static uint? ReadUInt32(RegistryKey key, string name)
    {
        var value = key.GetValue(name, defaultValue: null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        // Negative int values give null. Non-negative ints are cast and uint values pass through
        // unchanged.
        return value switch
        {
            int intValue when intValue >= 0 => (uint)intValue,
            uint unsignedValue => unsignedValue,
            _ => null
        };
    }

    private static string ViewScope(RegistryView view)
    {
        // A 32-bit OS has a single view, so no bitness suffix is added.
        if (!Environment.Is64BitOperatingSystem)
        {
            return "HKLM";
        }

        return view == RegistryView.Registry64
            ? "HKLM (64-bit)"
            : "HKLM (32-bit)";
    }

    /// <summary>
    /// Exceptions outside this list propagate out of Read, including the OperationCanceledException
    /// from ThrowIfCancellationRequested.
    /// </summary>
    private static bool IsExpectedRegistryFailure(Exception ex) =>
        ex is UnauthorizedAccessException or SecurityException or IOException or ArgumentException or NotSupportedException;

    private static string RegistryFailureDetail(Exception ex)
    {
        // Access-denied failures get their own message; every other expected failure is reported
        // as an unfinished read.
        return ex is UnauthorizedAccessException or SecurityException
            ? "Отказано в доступе; отсутствующие значения не считаются незаданной конфигурацией."
            : "Операция чтения реестра не завершилась; отсутствующие значения не считаются незаданной конфигурацией.";
    }
}
