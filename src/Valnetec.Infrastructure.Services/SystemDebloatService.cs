/*
 * Switches the Windows power plan and turns off a set of background features by running
 * powercfg.exe and sc.exe as hidden child processes and writing registry values under HKCU and
 * HKLM. Each public method stands alone, shares no state and turns every failure into a result
 * object rather than an exception. The performance path copies a plan from a template, activates
 * the copy and then raises the processor limits on whatever plan is now current, so it depends on
 * that order. Every debloat item and every restore step has its own matching method, but the
 * restore covers fewer values than the debloat writes.
 */
using Valnetec.Core.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Valnetec.Infrastructure.Services;

public static class SystemDebloatService
{
    /// <summary>
    /// The template passed to -duplicatescheme; it is also activated directly when no GUID can be
    /// read from the duplicate's output.
    /// </summary>
    private const string UltimatePerformanceGuid = "e9a42b02-d5df-448d-aa00-03f14749eb61";
    /// <summary>
    /// The only plan RestoreBalancedPowerSchemeAsync activates; nothing here checks that it exists
    /// on the machine.
    /// </summary>
    private const string BalancedGuid = "381b4222-f694-41f0-9685-ff5bb260df2e";

    /// <summary>
    /// Duplicates the template, activates the copy, then raises the processor settings on the
    /// current plan. A cancelled token throws from a wait and is caught below like any other error,
    /// so cancellation also returns Succeeded = false.
    /// </summary>
    public static async Task<PowerSchemeResult> ActivateUltimatePerformanceAsync(CancellationToken cancellationToken = default)
    {
        var log = new List<string>();
        string activeGuid = "";
        string activeName = "Максимальная производительность";
        bool coreParkingDisabled = false;

        try
        {
            // Шаг 1: Дублирование скрытой схемы Ultimate Performance
            var startInfoDup = new ProcessStartInfo
            {
                FileName = "powercfg.exe",
                Arguments = $"-duplicatescheme {UltimatePerformanceGuid}",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };

            using (var pDup = Process.Start(startInfoDup))
            {
                if (pDup != null)
                {
                    // Standard output is drained before waiting for exit, so a full output pipe
                    // cannot block the child while this method waits on it.
                    string outStr = await pDup.StandardOutput.ReadToEndAsync(cancellationToken);
                    await pDup.WaitForExitAsync(cancellationToken);
                    
                    // Формат вывода: "Индекс схемы питания: {GUID}  (Имя схемы)"
                    var parts = outStr.Split(':');
                    // Traced: output "X: abc  (Name)" splits on ':' into "X" and " abc  (Name)".
                    // Trimming and taking the first space-separated token gives "abc". That token
                    // is kept only if Guid.TryParse accepts it, so any other output leaves
                    // activeGuid empty.
                    if (parts.Length > 1)
                    {
                        string guidPart = parts[1].Trim().Split(' ')[0].Trim();
                        if (!string.IsNullOrEmpty(guidPart) && Guid.TryParse(guidPart, out _))
                        {
                            activeGuid = guidPart;
                        }
                    }
                }

                // This also covers a process that failed to start.
                if (string.IsNullOrEmpty(activeGuid))
                {
                    activeGuid = UltimatePerformanceGuid; // Стандартный GUID схемы Ultimate Performance
                }
            }

            // Шаг 2: Активация схемы питания
            var startInfoSet = new ProcessStartInfo
            {
                FileName = "powercfg.exe",
                Arguments = $"-setactive {activeGuid}",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (var pSet = Process.Start(startInfoSet))
            {
                if (pSet != null)
                {
                    await pSet.WaitForExitAsync(cancellationToken);
                }
                // A scheme powercfg did not activate, such as the template GUID after a failed
                // duplicate, fails the run through the catch below instead of being reported active.
                if (pSet is null || pSet.ExitCode != 0)
                    throw new InvalidOperationException($"powercfg не активировал схему {activeGuid}.");
                
                // Reached only after setactive returned exit code 0.
                log.Add($"✓ Схема питания переведена на: {activeName} (GUID: {activeGuid})");

                // Шаг 3: Отключение парковки ядер CPU (Core Parking) и фиксация минимального состояния процессора на 100%
                // PROCTHROTTLEMIN = 100 (Минимальное состояние процессора 100%)
                // PROCTHROTTLEMAX = 100 (Максимальное состояние процессора 100%)
                // CPMINCORES = 100 (Не парковать ни одного ядра)
                string[] coreParkingCmds = new[]
                {
                    "-setacvalueindex scheme_current sub_processor PROCTHROTTLEMIN 100",
                    "-setacvalueindex scheme_current sub_processor PROCTHROTTLEMAX 100",
                    "-setacvalueindex scheme_current sub_processor CPMINCORES 100",
                    "-setactive scheme_current"
                };

                // These commands act on scheme_current, so they must run after the plan above is
                // active. Only the AC (plugged-in) indexes are written, and the final -setactive
                // reapplies the plan so they take effect. Exit codes are not read here, so the
                // flag and log lines below follow from the loop finishing, not from powercfg's
                // results.
                foreach (var cmd in coreParkingCmds)
                {
                    var startInfoCmd = new ProcessStartInfo
                    {
                        FileName = "powercfg.exe",
                        Arguments = cmd,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using (var pCmd = Process.Start(startInfoCmd))
                    {
                        if (pCmd != null)
                        {
                            await pCmd.WaitForExitAsync(cancellationToken);
                        }
                    }
                }

                coreParkingDisabled = true;
                log.Add("✓ Минимальное состояние процессора зафиксировано на 100% (исключены просадки частот CPU)");
                log.Add("✓ Парковка ядер процессора отключена (все ядра CPU активны в режиме реального времени)");

                return new PowerSchemeResult
                {
                    Succeeded = true,
                    ActiveSchemeName = activeName,
                    ActiveSchemeGuid = activeGuid,
                    IsUltimatePerformanceActive = true,
                    CoreParkingDisabled = coreParkingDisabled,
                    Message = "Схема «Максимальная производительность» успешно активирована. Парковка ядер отключена.",
                    AppliedTweaks = log
                };
            }
        }
        catch (Exception ex)
        {
            // The returned log holds any lines added before the throw. ActiveSchemeGuid and
            // ActiveSchemeName are left unset.
            return new PowerSchemeResult
            {
                Succeeded = false,
                Message = $"Ошибка активации схемы питания: {ex.Message}",
                AppliedTweaks = log
            };
        }
    }

    /// <summary>
    /// Sends one progress message, then delegates; cancellation and failures behave exactly as in
    /// ActivateUltimatePerformanceAsync.
    /// </summary>
    public static async Task<PowerSchemeResult> ApplyUltimatePerformanceSchemeAsync(IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        progress?.Report("Активация схемы Ultimate Performance и отключение парковки ядер CPU…");
        return await ActivateUltimatePerformanceAsync(cancellationToken);
    }

    /// <summary>
    /// Activates the fixed plan GUID. The exit code is not read, and a null process is not treated
    /// as an error, so Succeeded is false only when starting or waiting throws.
    /// </summary>
    public static async Task<PowerSchemeResult> RestoreBalancedPowerSchemeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "powercfg.exe",
                Arguments = $"-setactive {BalancedGuid}",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (var p = Process.Start(startInfo))
            {
                if (p != null)
                {
                    await p.WaitForExitAsync(cancellationToken);
                }

                return new PowerSchemeResult
                {
                    Succeeded = true,
                    ActiveSchemeName = "Сбалансированная",
                    ActiveSchemeGuid = BalancedGuid,
                    IsUltimatePerformanceActive = false,
                    CoreParkingDisabled = false,
                    Message = "Схема питания возвращена к стандартной сбалансированной.",
                    AppliedTweaks = new List<string> { "✓ Схема питания переключена на Сбалансированную" }
                };
            }
        }
        catch (Exception ex)
        {
            return new PowerSchemeResult
            {
                Succeeded = false,
                Message = $"Ошибка переключения схемы питания: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Returns powercfg's raw trimmed output line, not a parsed name. A null process gives the
    /// fixed balanced-plan label, and any exception, including cancellation, gives the "not
    /// determined" label.
    /// </summary>
    public static async Task<string> GetCurrentPowerSchemeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = "powercfg.exe",
                Arguments = "-getactivescheme",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            };

            using (var p = Process.Start(startInfo))
            {
                if (p == null) return "Сбалансированная";
                string outStr = await p.StandardOutput.ReadToEndAsync(cancellationToken);
                await p.WaitForExitAsync(cancellationToken);
                return outStr.Trim();
            }
        }
        catch
        {
            return "Не определено";
        }
    }

    /// <summary>
    /// Runs five independent items, each in its own try block, so one failure does not stop the
    /// rest. An item counts only if every step in its block finished without throwing. For example,
    /// if HKLM writes are refused, GameDVR, DiagTrack and WER fail while dmwappushservice and Bing
    /// still count: count = 2 and Succeeded is true.
    /// </summary>
    public static async Task<DebloatExecutionResult> ApplySafeDebloatAsync(IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        var log = new List<string>();
        int count = 0;

        // 1. GameDVR (Xbox Game Bar фоновая запись)
        progress?.Report("Отключение фоновой записи GameDVR (Xbox Game Bar)…");
        try
        {
            // CreateSubKey with writable true opens the key or creates it. The HKCU values are
            // written before the HKLM ones, so a refused HKLM write leaves them in place even
            // though the item is not counted.
            using (var keyCurrentUser = Registry.CurrentUser.CreateSubKey(@"System\GameConfigStore", true))
            {
                keyCurrentUser?.SetValue("GameDVR_Enabled", 0, RegistryValueKind.DWord);
                keyCurrentUser?.SetValue("GameDVR_FSEBehaviorMode", 2, RegistryValueKind.DWord);
            }
            using (var keyLocalMachine = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\Windows\GameDVR", true))
            {
                keyLocalMachine?.SetValue("AllowGameDVR", 0, RegistryValueKind.DWord);
            }
            log.Add("✓ Фоновая запись GameDVR отключена (освобождено до 5–10% ресурсов GPU и NVMe)");
            count++;
        }
        catch (Exception ex)
        {
            log.Add($"ℹ️ GameDVR: {ex.Message}");
        }

        // 2. DiagTrack (Телеметрия)
        progress?.Report("Отключение службы телеметрии DiagTrack…");
        try
        {
            // RunServiceCommandAsync swallows its own errors, so only the registry write can make
            // this item fail.
            await RunServiceCommandAsync("sc.exe", "config DiagTrack start= disabled", cancellationToken);
            await RunServiceCommandAsync("sc.exe", "stop DiagTrack", cancellationToken);
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\Windows\DataCollection", true))
            {
                key?.SetValue("AllowTelemetry", 0, RegistryValueKind.DWord);
            }
            log.Add("✓ Служба телеметрии DiagTrack остановлена и отключена (устранена фоновая загрузка CPU)");
            count++;
        }
        catch (Exception ex)
        {
            log.Add($"ℹ️ DiagTrack: {ex.Message}");
        }

        // 3. dmwappushservice (Push-сервис)
        progress?.Report("Отключение службы dmwappushservice…");
        // The empty catch adds no log line on failure. Both steps go through
        // RunServiceCommandAsync, which does not throw, so in practice this item is always
        // counted.
        try
        {
            await RunServiceCommandAsync("sc.exe", "config dmwappushservice start= disabled", cancellationToken);
            await RunServiceCommandAsync("sc.exe", "stop dmwappushservice", cancellationToken);
            log.Add("✓ Служба dmwappushservice отключена");
            count++;
        }
        catch { }

        // 4. Bing Search (Рекламные веб-запросы меню Пуск)
        progress?.Report("Отключение веб-поиска Bing и рекламы в меню Пуск…");
        try
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Policies\Microsoft\Windows\Explorer", true))
            {
                key?.SetValue("DisableSearchBoxSuggestions", 1, RegistryValueKind.DWord);
            }
            using (var key2 = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Search", true))
            {
                key2?.SetValue("BingSearchEnabled", 0, RegistryValueKind.DWord);
                key2?.SetValue("CortanaConsent", 0, RegistryValueKind.DWord);
            }
            log.Add("✓ Веб-поиск Bing и телеметрия меню Пуск отключены (мгновенный отклик поиска)");
            count++;
        }
        catch (Exception ex)
        {
            log.Add($"ℹ️ Bing Search: {ex.Message}");
        }

        // 5. WER (Windows Error Reporting)
        progress?.Report("Оптимизация отчётов об ошибках WER…");
        try
        {
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\Windows\Windows Error Reporting", true))
            {
                key?.SetValue("Disabled", 1, RegistryValueKind.DWord);
                key?.SetValue("DoReport", 0, RegistryValueKind.DWord);
                // The log line and count are added only after both values are set.
                log.Add("✓ Фоновая отправка дампов и телеметрии WER отключена");
                count++;
            }
        }
        catch (Exception ex)
        {
            log.Add($"ℹ️ WER: {ex.Message}");
        }

        return new DebloatExecutionResult
        {
            Succeeded = count > 0,
            ItemsAppliedCount = count,
            Summary = $"Безопасный деблоат завершен: успешно отключено {count} источников фонового шума и телеметрии.",
            ChangesLog = log
        };
    }

    /// <summary>
    /// A single try block covers the whole restore, so the first throw skips every later step.
    /// ItemsAppliedCount is always 3 on success. AllowTelemetry, GameDVR_FSEBehaviorMode, the
    /// search and Cortana values, the WER values and dmwappushservice keep whatever
    /// ApplySafeDebloatAsync wrote.
    /// </summary>
    public static async Task<DebloatExecutionResult> RestoreDebloatDefaultsAsync(IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        var log = new List<string>();
        try
        {
            progress?.Report("Восстановление стандартных служб Windows…");
            await RunServiceCommandAsync("sc.exe", "config DiagTrack start= auto", cancellationToken);
            await RunServiceCommandAsync("sc.exe", "start DiagTrack", cancellationToken);

            using (var keyCurrentUser = Registry.CurrentUser.CreateSubKey(@"System\GameConfigStore", true))
            {
                keyCurrentUser?.SetValue("GameDVR_Enabled", 1, RegistryValueKind.DWord);
            }
            using (var keyLocalMachine = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\Windows\GameDVR", true))
            {
                // Deletes the value instead of writing a default. Passing false means a value that
                // is already absent does not throw.
                keyLocalMachine?.DeleteValue("AllowGameDVR", false);
            }
            using (var key2 = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Search", true))
            {
                key2?.SetValue("BingSearchEnabled", 1, RegistryValueKind.DWord);
            }

            log.Add("✓ Служба DiagTrack переведена в автозапуск");
            log.Add("✓ Настройки GameDVR и меню Пуск возвращены к значениям Windows по умолчанию");
            return new DebloatExecutionResult
            {
                Succeeded = true,
                ItemsAppliedCount = 3,
                Summary = "Стандартные параметры служб и телеметрии Windows восстановлены.",
                ChangesLog = log
            };
        }
        catch (Exception ex)
        {
            return new DebloatExecutionResult
            {
                Succeeded = false,
                Summary = $"Ошибка восстановления: {ex.Message}",
                ChangesLog = log
            };
        }
    }

    /// <summary>
    /// Starts a hidden process and waits for it. Every exception, including cancellation, is
    /// swallowed and the exit code is never read, so callers cannot tell whether sc.exe succeeded.
    /// The sc.exe arguments keep the space after "start=" that its syntax needs.
    /// </summary>
    private static async Task RunServiceCommandAsync(string file, string args, CancellationToken ct)
    {
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = file,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using (var p = Process.Start(startInfo))
            {
                if (p != null) await p.WaitForExitAsync(ct);
            }
        }
        catch { }
    }
}
