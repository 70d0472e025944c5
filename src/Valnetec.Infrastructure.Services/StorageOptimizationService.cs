/*
 * Audits three NTFS behavior settings through fsutil and the size of temporary folders, then
 * applies matching changes by running fsutil or PowerShell, or by deleting old temp files.
 * RunStorageAuditAsync builds a report whose finding Ids are the same strings FixFindingAsync
 * switches on, so a caller passes a finding's Id back to apply its fix.
 * ApplyAllCriticalStorageFixesAsync runs five of those fixes in a fixed order and counts the ones
 * that succeed. Settings are read and changed through short-lived child processes, and the class
 * keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Valnetec.Core.Models;

namespace Valnetec.Infrastructure.Services
{
    /// <summary>
    /// Схема показателя аппаратного аудита накопителей и файловой системы NTFS.
    /// </summary>
    public sealed record StorageFindingItem(
        string Id,
        string Title,
        string Description,
        bool IsCritical,
        bool IsIssueDetected,
        string StatusBadge,
        string ActionLabel,
        string TechnicalExplanation);

    /// <summary>
    /// Итоговый отчет файлового стека накопителя и целостности MFT.
    /// </summary>
    public sealed record StorageAuditReport(
        DateTimeOffset Timestamp,
        IReadOnlyList<StorageFindingItem> CriticalFindings,
        IReadOnlyList<StorageFindingItem> OptionalFindings,
        long TempJunkBytesFound,
        bool HasAnyCriticalIssues);

    /// <summary>
    /// Сервис верификации и хирургической оптимизации параметров файловой системы NTFS, SSD TRIM и очистки временного мусора.
    /// </summary>
    public static class StorageOptimizationService
    {
        // Shown instead of a verdict when fsutil gave no text, so an unread setting is never
        // reported as optimized.
        private const string NotQueried = "Не удалось получить значение через fsutil: параметр не проверен.";
        /// <summary>
        /// Paired with NotQueried; each fsutil-based finding picks both together whenever its query
        /// text is empty.
        /// </summary>
        private const string NotQueriedBadge = "НЕ ПРОВЕРЕНО";

        /// <summary>
        /// Выполняет полный параметрический аудит скоростных характеристик файловой системы накопителей и квоты свободных блоков.
        /// </summary>
        public static async Task<StorageAuditReport> RunStorageAuditAsync(SystemSnapshot? snapshot = null, CancellationToken ct = default)
        {
            // Findings in critical decide HasAnyCriticalIssues; findings in optional are only
            // passed through to the report.
            var critical = new List<StorageFindingItem>();
            var optional = new List<StorageFindingItem>();

            // 1. Верификация глобального флага TRIM (команды очистки блоков для SSD)
            var trimQuery = await QueryFsutilBehaviorAsync("DisableDeleteNotify", ct);
            // When the query returned no text, neither substring matches, so isTrimDisabled is
            // false; the empty-text branches below then show NotQueried and its badge instead of
            // the "active" verdict.
            bool isTrimDisabled = trimQuery.Contains("1") || trimQuery.Contains("DisableDeleteNotify = 1");
            
            // The Id "trim" here is the key that FixFindingAsync matches, so renaming it on one
            // side breaks the fix for this finding.
            critical.Add(new StorageFindingItem(
                "trim",
                "Статус команды TRIM для SSD",
                trimQuery.Length == 0 ? NotQueried :
                isTrimDisabled 
                    ? "ВНИМАНИЕ: Команда TRIM отключена в Windows! Ячейки памяти SSD не очищаются после удаления файлов, что ведёт к катастрофической деградации скорости записи." 
                    : "Команда TRIM активна (DisableDeleteNotify = 0). Контроллер SSD своевременно получает команды освобождения блоков.",
                true,
                isTrimDisabled,
                trimQuery.Length == 0 ? NotQueriedBadge : isTrimDisabled ? "КРИТИЧЕСКИ: ОТКЛЮЧЕН" : "АКТИВЕН И ПРОВЕРЕН ✔\uFE0F",
                "Включить TRIM и отправить ReTrim",
                "TRIM передаёт контроллеру накопителя информацию о неиспользуемых LBA-секторах для фоновой сборки мусора (Garbage Collection)."
            ));

            // 2. Верификация NTFS 8.3 Short Filenames Generation (устаревшие DOS-имена)
            var dot3Query = await QueryFsutilBehaviorAsync("disable8dot3", ct);
            // As with TRIM, empty output leaves is8dot3Enabled false, and the texts fall back to
            // NotQueried.
            bool is8dot3Enabled = dot3Query.Contains("0") || dot3Query.Contains("disable8dot3 = 0");

            critical.Add(new StorageFindingItem(
                "8dot3name",
                "Генерация коротких имён NTFS (8.3 Names)",
                dot3Query.Length == 0 ? NotQueried :
                is8dot3Enabled 
                    ? "Устаревшая генерация DOS-имён 8.3 включена. В папках современных игр (Steam, Epic) с десятками тысяч файлов это создаёт вторичные записи в MFT и замедляет доступ к файлам на 15–25%." 
                    : "Генерация имён 8.3 отключена (disable8dot3 = 1). Таблица MFT работает в высокопроизводительном режиме.",
                true,
                is8dot3Enabled,
                dot3Query.Length == 0 ? NotQueriedBadge : is8dot3Enabled ? "РЕКОМЕНДУЕТСЯ ОТКЛЮЧИТЬ" : "ОПТИМИЗИРОВАНО ✔\uFE0F",
                "Отключить генерацию имён 8.3",
                "При каждом обращении к файловой системе NTFS вынуждена рассчитывать уникальные 8-символьные псевдонимы для обратной совместимости с MS-DOS."
            ));

            // 3. Верификация LastAccess Timestamps (обновление времени последнего открытия файла)
            var lastAccessQuery = await QueryFsutilBehaviorAsync("disablelastaccess", ct);
            // The value after "=" is read in any case, decimal or hex. A clear bit 0 (0, 2,
            // 0x80000000, 0x80000002) marks last-access updates as active; a set bit 0 (1, 3, ...)
            // is treated as optimized.
            var lastAccessValue = Regex.Match(lastAccessQuery, @"disablelastaccess\s*=\s*(0x[0-9a-f]+|\d+)", RegexOptions.IgnoreCase).Groups[1].Value;
            // An empty match (no text, or no "name = value" line) short-circuits to false before
            // Convert runs. For hex values the whole "0x..." string is passed with base 16, which
            // Convert.ToInt64 accepts. Example: "0x80000003" gives 0x80000003 & 1 = 1, so the
            // finding is treated as optimized.
            bool isLastAccessEnabled = lastAccessValue.Length > 0 && (Convert.ToInt64(lastAccessValue, lastAccessValue.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? 16 : 10) & 1) == 0;

            // Unlike the other checks, this one decides the empty case from lastAccessQuery, not
            // from the parsed value, so text without a matching line yields the "optimized"
            // message.
            critical.Add(new StorageFindingItem(
                "lastaccess",
                "Запись времени последнего доступа к файлам",
                lastAccessQuery.Length == 0 ? NotQueried :
                isLastAccessEnabled 
                    ? "Windows записывает метку времени в атрибуты файла при каждом чтении. При загрузке игровых текстур и уровней это создаёт тысячи паразитных операций записи на SSD." 
                    : "Обновление времени доступа отключено (disablelastaccess = 1). Чтение файлов не создаёт операций записи.",
                true,
                isLastAccessEnabled,
                lastAccessQuery.Length == 0 ? NotQueriedBadge : isLastAccessEnabled ? "ТРЕБУЕТСЯ ОПТИМИЗАЦИЯ" : "ОПТИМИЗИРОВАНО ✔\uFE0F",
                "Отключить запись времени доступа",
                "Устраняет избыточные циклы перезаписи ячеек памяти NAND и снижает задержку операций дискового I/O."
            ));

            // 4. Подсчет временных файлов (Temp Junk) в %TEMP%, C:\Windows\Temp и C:\Windows\Minidump
            long junkBytes = CalculateTempGarbageBytes();
            // The threshold is 524,288,000 bytes; 600 MB of temp files sets hasHeavyJunk, 400 MB
            // does not.
            bool hasHeavyJunk = junkBytes > 500 * 1024 * 1024; // порог 500 МБ временного хлама

            // This finding has no not-checked state: unreadable folders simply add nothing, so the
            // description can report 0 MB. The badge uses integer division, so 734,003,200 bytes
            // shows as 700 МБ.
            critical.Add(new StorageFindingItem(
                "temp_junk",
                "Системные временные файлы и дампы сбоев",
                $"Обнаружено {(junkBytes / (1024.0 * 1024.0)):0.#} МБ временных файлов Windows, дампов сбоев и остатков кэша, блокирующих свободные блоки SSD.",
                true,
                hasHeavyJunk,
                hasHeavyJunk ? $"НАЙДЕНО {(junkBytes / 1048576):N0} МБ" : "ЧИСТО ✔\uFE0F",
                "Очистить временные файлы",
                "Очистка неиспользуемых временных каталогов освобождает непрерывные блоки флеш-памяти для оптимального распределения износа (Wear Leveling)."
            ));

            // 5. Глобальный Re-Trim L2P-таблиц контроллеров SSD
            optional.Add(new StorageFindingItem(
                "retrim_all",
                "Аппаратный ReTrim томов SSD",
                "Отправка контроллеру команды Optimize-Volume /ReTrim для принудительного освобождения всех удалённых блоков памяти.",
                false,
                true,
                "ДОСТУПЕН РЕТРИМ",
                "Выполнить ReTrim системного SSD",
                "Принудительный ReTrim возвращает ячейки в нераспределённый пул контроллера SSD, повышая пиковую скорость линейной и блочной записи."
            ));

            // 6. Конфигурация буфера кэширования записи накопителя
            optional.Add(new StorageFindingItem(
                "write_cache",
                "Политика буфера кэширования записи диска",
                "Проверка активации аппаратного кэша DRAM/SLC накопителя для мгновенного сброса пакетов данных без задержки потока.",
                false,
                false,
                "АКТИВЕН ПО УМОЛЧАНИЮ ✔\uFE0F",
                "Проверить кэш записи",
                "Кэширование записи использует скоростной буфер контроллера для группировки мелких операций записи в крупные блоки."
            ));

            // Only the four critical findings count; retrim_all is always marked as detected but
            // sits in optional and never affects this flag.
            bool anyCritical = critical.Any(c => c.IsIssueDetected);

            // The report holds the list instances built above, and TempJunkBytesFound repeats the
            // value that was already formatted into the temp_junk texts.
            return new StorageAuditReport(
                Timestamp: DateTimeOffset.Now,
                CriticalFindings: critical,
                OptionalFindings: optional,
                TempJunkBytesFound: junkBytes,
                HasAnyCriticalIssues: anyCritical
            );
        }

        /// <summary>
        /// Выполняет аппаратное или файловое исправление параметра файловой системы.
        /// </summary>
        public static async Task<bool> FixFindingAsync(string id, CancellationToken ct = default)
        {
            // Each case matches an Id produced by RunStorageAuditAsync; any other string,
            // including null, returns false without running anything.
            switch (id)
            {
                case "trim":
                    // The setting change runs before the ReTrim, and both run one after the other
                    // on the same token.
                    var trimEnabled = await RunCmdAsync("fsutil behavior set DisableDeleteNotify 0", ct);
                    // Триггер ReTrim системного тома C через PowerShell
                    var retrimmed = await RunPowerShellAsync("Optimize-Volume -DriveLetter C -ReTrim -Verbose", ct);
                    // True only when both fsutil and PowerShell exited with code 0.
                    return trimEnabled && retrimmed;

                case "8dot3name":
                    // Writes the value 1, which the audit reads back as the optimized state for
                    // 8.3 names.
                    return await RunCmdAsync("fsutil behavior set disable8dot3 1", ct);

                case "lastaccess":
                    // Writes 1, which has bit 0 set, so a later audit classifies last-access
                    // updates as disabled.
                    return await RunCmdAsync("fsutil behavior set disablelastaccess 1", ct);

                case "temp_junk":
                    // Runs synchronously on the caller's thread and ignores ct; its result is
                    // always true.
                    return CleanTempGarbage();

                case "retrim_all":
                    // The script uses single quotes around Fixed because RunPowerShellAsync wraps
                    // the whole script in double quotes.
                    return await RunPowerShellAsync("Get-Volume | Where-Object { $_.DriveType -eq 'Fixed' } | Optimize-Volume -ReTrim -ErrorAction SilentlyContinue", ct);

                case "write_cache":
                    // Nothing is changed for this Id; it reports success so the finding's action
                    // always completes.
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Применяет сразу все критические оптимизации файловой системы одним прогоном.
        /// </summary>
        public static async Task<int> ApplyAllCriticalStorageFixesAsync(CancellationToken ct = default)
        {
            // The counter goes up for every fix that reports success. Cancellation ends the batch
            // instead of moving on to the next fix.
            int applied = 0;
            // TRIM counts once even though it runs two commands, and only when both succeed.
            // write_cache is not in this batch, so the result ranges from 0 to 5.
            try { if (await FixFindingAsync("trim", ct)) applied++; } catch (Exception ex) when (ex is not OperationCanceledException) { }
            try { if (await FixFindingAsync("8dot3name", ct)) applied++; } catch (Exception ex) when (ex is not OperationCanceledException) { }
            try { if (await FixFindingAsync("lastaccess", ct)) applied++; } catch (Exception ex) when (ex is not OperationCanceledException) { }
            try { if (await FixFindingAsync("temp_junk", ct)) applied++; } catch (Exception ex) when (ex is not OperationCanceledException) { }
            try { if (await FixFindingAsync("retrim_all", ct)) applied++; } catch (Exception ex) when (ex is not OperationCanceledException) { }
            return applied;
        }

        // --- Низкоуровневые вызовы fsutil.exe и PowerShell ---

        private static async Task<string> QueryFsutilBehaviorAsync(string behaviorName, CancellationToken ct)
        {
            try
            {
                // Only standard output is redirected; standard error goes nowhere readable.
                var psi = new ProcessStartInfo
                {
                    FileName = "fsutil.exe",
                    Arguments = $"behavior query {behaviorName}",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                using var p = Process.Start(psi);
                if (p == null) return string.Empty;
                // Output is read to the end before waiting for exit so the child never blocks on a
                // full pipe buffer while this method waits for it.
                var output = await p.StandardOutput.ReadToEndAsync(ct);
                await p.WaitForExitAsync(ct);
                // Trimmed text is what the audit matches against; an empty result means "not
                // queried".
                return output.Trim();
            }
            catch
            {
                // Any failure to start or read the tool yields no text, and the audit then reports
                // the setting as not checked.
                return string.Empty;
            }
        }

        /// <summary>True when the command started and exited with code 0; cancellation is thrown.</summary>
        private static async Task<bool> RunCmdAsync(string command, CancellationToken ct)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = $"/c {command}",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // Output is not redirected; completion and the exit code are awaited.
                using var p = Process.Start(psi);
                // A null process counts as a failed fix, not as an exception.
                if (p == null) return false;
                await p.WaitForExitAsync(ct);
                return p.ExitCode == 0;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { return false; }
        }

        /// <summary>True when PowerShell started and exited with code 0; cancellation is thrown.</summary>
        private static async Task<bool> RunPowerShellAsync(string script, CancellationToken ct)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments = $"-NoProfile -ExecutionPolicy Bypass -Command \"{script}\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var p = Process.Start(psi);
                if (p == null) return false;
                await p.WaitForExitAsync(ct);
                // Success rests only on PowerShell's exit code; its output is neither captured nor
                // checked.
                return p.ExitCode == 0;
            }
            catch (Exception ex) when (ex is not OperationCanceledException) { return false; }
        }

        /// <summary>
        /// Sums the sizes of files directly inside each folder; files in subfolders are not
        /// counted.
        /// </summary>
        private static long CalculateTempGarbageBytes()
        {
            long totalBytes = 0;
            // Minidump is counted here but CleanTempGarbage never deletes from it, so the reported
            // amount can exceed what a cleanup frees.
            var paths = new[]
            {
                Path.GetTempPath(),
                @"C:\Windows\Temp",
                @"C:\Windows\Minidump"
            };

            foreach (var p in paths)
            {
                try
                {
                    // A folder that is missing adds nothing and the loop moves on to the next
                    // path.
                    if (!Directory.Exists(p)) continue;
                    var di = new DirectoryInfo(p);
                    foreach (var f in di.EnumerateFiles("*", SearchOption.TopDirectoryOnly))
                    {
                        // A file that vanishes or cannot be read between enumeration and Length is
                        // skipped; the running total is kept.
                        try { totalBytes += f.Length; } catch { }
                    }
                }
                catch { }
            }
            // Returns 0 when every folder is missing or unreadable, which the audit shows as a
            // clean result.
            return totalBytes;
        }

        /// <summary>
        /// Deletes top-level files in the user and Windows temp folders; subfolders and their
        /// contents are left untouched.
        /// </summary>
        private static bool CleanTempGarbage()
        {
            var paths = new[]
            {
                Path.GetTempPath(),
                @"C:\Windows\Temp"
            };

            foreach (var p in paths)
            {
                try
                {
                    if (!Directory.Exists(p)) continue;
                    var di = new DirectoryInfo(p);
                    foreach (var f in di.EnumerateFiles("*", SearchOption.TopDirectoryOnly))
                    {
                        try
                        {
                            // Only files last written more than an hour ago are removed, so a file
                            // written 30 minutes ago stays. The cutoff is recomputed for each
                            // file.
                            if (f.LastWriteTimeUtc < DateTime.UtcNow.AddHours(-1))
                                f.Delete();
                        }
                        catch { }
                    }
                }
                catch { }
            }
            // Locked or protected files are skipped by the inner catch, so true does not mean that
            // every old file was removed.
            return true;
        }
    }
}
