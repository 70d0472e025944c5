/*
 * Writes Windows QoS policy entries to the registry that mark traffic from listed game executables
 * with DSCP 46, removes them again, and picks a DNS server by pinging candidate addresses. The
 * apply and remove paths share the GameTargets table, so the subkeys one creates are the ones the
 * other deletes. Each path also runs PowerShell for one extra policy named VALNETEC_Gaming_QoS.
 * The DNS path averages pings to each candidate's primary address, ranks the averages and passes a
 * preset name to NetworkRepairService.SetDnsServerAsync.
 */
using System.Net.NetworkInformation;
using Microsoft.Win32;
using Valnetec.Core.Models;

namespace Valnetec.Infrastructure.Services;

/// <summary>Сервис управления QoS политиками системы (DSCP 46 / Expedited Forwarding) для игровых приложений и оптимизации DNS маршрутизации.</summary>
public static class NetworkQosService
{
    /// <summary>
    /// Each pair is a registry subkey name under the Windows QoS policy key and the value written
    /// as its Application Name. The "*" entry is the catch-all rule. Adding a pair here makes both
    /// apply and remove handle it.
    /// </summary>
    private static readonly (string Key, string AppPath)[] GameTargets = new[]
    {
        ("Valnetec_QoS_CS2", "cs2.exe"),
        ("Valnetec_QoS_Dota2", "dota2.exe"),
        ("Valnetec_QoS_Valorant", "VALORANT-Win64-Shipping.exe"),
        ("Valnetec_QoS_Apex", "r5apex.exe"),
        ("Valnetec_QoS_Fortnite", "FortniteClient-Win64-Shipping.exe"),
        ("Valnetec_QoS_General", "*")
    };

    /// <summary>Создает QoS-политики с наивысшим приоритетом Expedited Forwarding (DSCP 46) для игровых процессов.</summary>
    public static Task<QosPolicyResult> ApplyGameQosPriorityAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default) =>
        ApplyGameQosPoliciesAsync(progress, cancellationToken);

    /// <summary>
    /// Runs three steps in order: the NLA setting, the per-target registry policies, then the
    /// PowerShell policy. Only the first two can set ok to false, so Succeeded reflects the
    /// registry writes alone.
    /// </summary>
    public static async Task<QosPolicyResult> ApplyGameQosPoliciesAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var log = new List<string>();
        var configured = new List<string>();
        bool ok = true;

        progress?.Report("Настройка системного стека QoS: снятие ограничений NLA…");

        // Отключаем ограничение NLA, чтобы DSCP пакеты работали на всех профилях сети
        try
        {
            // CreateSubKey opens the key or creates it if absent. When writing under HKLM fails,
            // for example without admin rights, the exception text goes into the log and the next
            // step still runs.
            using var key = Registry.LocalMachine.CreateSubKey(
                @"SYSTEM\CurrentControlSet\Services\Tcpip\QoS", true);
            if (key is not null)
            {
                key.SetValue("Do not use NLA", "1", RegistryValueKind.String);
                log.Add("✓ 'Do not use NLA' = 1 (приоритет QoS активирован для всех домашних сетей)");
            }
        }
        catch (Exception ex)
        {
            ok = false;
            log.Add($"⚠️ Tcpip\\QoS: {ex.Message}");
        }

        progress?.Report("Создание политик QoS с наивысшим приоритетом DSCP 46 (Expedited Forwarding)…");

        // Создаем политики QoS
        try
        {
            using var qosRoot = Registry.LocalMachine.CreateSubKey(
                @"SOFTWARE\Policies\Microsoft\Windows\QoS", true);
            if (qosRoot is not null)
            {
                // Each subkey is disposed at the end of its own iteration through the using
                // declaration. If a write throws partway, the outer catch ends the loop, and
                // configured keeps only the targets finished before the failure.
                foreach (var (key, exe) in GameTargets)
                {
                    using var sub = qosRoot.CreateSubKey(key, true);
                    if (sub is not null)
                    {
                        // All policy values are written as strings, including the numeric ones
                        // such as DSCP Value and Throttle Rate.
                        sub.SetValue("Version", "1.0", RegistryValueKind.String);
                        sub.SetValue("Application Name", exe, RegistryValueKind.String);
                        sub.SetValue("Protocol", "*", RegistryValueKind.String);
                        sub.SetValue("Local Port", "*", RegistryValueKind.String);
                        sub.SetValue("Local IP", "*", RegistryValueKind.String);
                        sub.SetValue("Remote Port", "*", RegistryValueKind.String);
                        sub.SetValue("Remote IP", "*", RegistryValueKind.String);
                        // Задаем DSCP = 46 (Expedited Forwarding)
                        sub.SetValue("DSCP Value", "46", RegistryValueKind.String);
                        sub.SetValue("Throttle Rate", "-1", RegistryValueKind.String);
                        
                        // The catch-all "*" is reported under a readable label instead of as a
                        // bare asterisk. If all six targets succeed, configured holds six entries
                        // and the log line reports 6.
                        configured.Add(exe == "*" ? "Steam/Игровые порты (Общее правило)" : exe);
                    }
                }
                log.Add($"✓ Создано {configured.Count} политик QoS со значением DSCP 46 (Expedited Forwarding)");
            }
        }
        catch (Exception ex)
        {
            ok = false;
            log.Add($"⚠️ Windows\\QoS: {ex.Message}");
        }

        // Создаем собирательную системную QoS-политику через PowerShell
        try
        {
            // This second policy lists its own set of executable names, separate from GameTargets.
            // SilentlyContinue keeps PowerShell from stopping on an existing policy of the same
            // name.
            var psPolicyCmd = "New-NetQosPolicy -Name 'VALNETEC_Gaming_QoS' -AppPathNameMatchCondition @('cs2.exe','dota2.exe','valorant.exe','r5apex.exe') -DSCPAction 46 -NetworkProfile All -ErrorAction SilentlyContinue";
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -Command \"{psPolicyCmd}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Process.Start can return null, so the wait only happens when a process was started.
            // The exit code is not read. If the token is cancelled during the wait, the bare catch
            // swallows the exception and the method still returns its result.
            using var p = System.Diagnostics.Process.Start(startInfo);
            if (p is not null)
                await p.WaitForExitAsync(cancellationToken);
        }
        catch { /* ошибки запуска PowerShell игнорируются */ }

        return new QosPolicyResult
        {
            Succeeded = ok,
            DscpValue = 46,
            PriorityClass = "Expedited Forwarding (DSCP 46)",
            ConfiguredGames = configured,
            Message = ok
                ? "Сетевой приоритет DSCP 46 успешно назначен. Игровые пакеты передаются с наивысшим приоритетом!"
                : "Не удалось применить политики QoS. Требуются права администратора.",
            LogLines = log
        };
    }

    /// <summary>Удаляет оптимизированные QoS-политики с игровых процессов.</summary>
    public static async Task<QosPolicyResult> RemoveGameQosPoliciesAsync(CancellationToken cancellationToken = default)
    {
        var log = new List<string>();
        try
        {
            // OpenSubKey does not create the key, so when no policies were ever written the
            // registry part is skipped and only the PowerShell removal runs.
            using var qosRoot = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\QoS", true);
            if (qosRoot is not null)
            {
                foreach (var (key, _) in GameTargets)
                {
                    // Passing false makes a missing subkey a no-op. The per-key catch lets one
                    // failed deletion leave the rest of the loop running.
                    try { qosRoot.DeleteSubKeyTree(key, false); } catch { }
                }
                log.Add("✓ Политики QoS удалены");
            }

            // Удаляем собирательную политику
            var psPolicyCmd = "Remove-NetQosPolicy -Name 'VALNETEC_Gaming_QoS' -Confirm:$false -ErrorAction SilentlyContinue";
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -Command \"{psPolicyCmd}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Cancellation while waiting here reaches the outer catch, so the method reports
            // Succeeded false instead of throwing.
            using var p = System.Diagnostics.Process.Start(startInfo);
            if (p is not null)
                await p.WaitForExitAsync(cancellationToken);

            return new QosPolicyResult
            {
                Succeeded = true,
                Message = "Политики QoS успешно удалены, приоритет трафика сброшен к стандартному.",
                LogLines = log
            };
        }
        catch (Exception ex)
        {
            return new QosPolicyResult
            {
                Succeeded = false,
                Message = $"Ошибка удаления QoS: {ex.Message}",
                LogLines = log
            };
        }
    }

    /// <summary>Тестирует популярные DNS и автоматически прописывает самый быстрый.</summary>
    public static Task<AutoDnsResult> BenchmarkAndApplyBestDnsAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default) =>
        FindAndApplyBestDnsAsync(progress, cancellationToken);

    public static async Task<AutoDnsResult> FindAndApplyBestDnsAsync(
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        var candidates = new[]
        {
            ("Cloudflare Gaming DNS", "1.1.1.1", "1.0.0.1"),
            ("Google Public DNS", "8.8.8.8", "8.8.4.4"),
            ("Яндекс DNS (RU CDN)", "77.88.8.8", "77.88.8.1"),
            ("Quad9 Secure DNS", "9.9.9.9", "149.112.112.112"),
            ("AdGuard DNS (Без рекламы)", "94.140.14.14", "94.140.15.15")
        };

        var benchmarks = new List<DnsBenchmarkEntry>();

        // Candidates are tested one after another. A cancellation checked here propagates to the
        // caller rather than being turned into a result.
        foreach (var (name, primary, secondary) in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report($"Тестирование {name} ({primary})…");
            
            // Only the primary address is timed; the secondary is used later only for reporting. A
            // null latency marks the candidate as failed in its benchmark entry.
            var latency = await MeasureDirectLatencyAsync(primary, cancellationToken).ConfigureAwait(false);
            benchmarks.Add(new DnsBenchmarkEntry(name, primary, latency, latency.HasValue));
        }

        // Выбираем провайдера с минимальной задержкой
        var winners = benchmarks.Where(b => b.LatencyMs.HasValue).OrderBy(b => b.LatencyMs!.Value).ToList();
        
        // Reached when every ping series failed. The result still carries all benchmark entries so
        // the caller can show each one as failed.
        if (!winners.Any())
        {
            return new AutoDnsResult
            {
                Succeeded = false,
                Message = "Не удалось измерить задержку DNS-серверов. Проверьте интернет-соединение.",
                AllTestedBenchmarks = benchmarks
            };
        }

        var winner = winners.First();
        // The winner is mapped back to its tuple by provider name, which is unique in the array,
        // to recover both IP addresses.
        var winnerCandidate = candidates.FirstOrDefault(c => c.Item1 == winner.ProviderName);

        progress?.Report($"Победитель: {winner.ProviderName} ({winner.LatencyMs:0.#} мс). Применяем к адаптеру…");

        // Сопоставление первичного IP с пресетом DNS
        var dnsPreset = winnerCandidate.Item2 == "1.1.1.1" ? "cloudflare" :
                        winnerCandidate.Item2 == "8.8.8.8" ? "google" : 
                        winnerCandidate.Item2 == "77.88.8.8" ? "yandex" :
                        winnerCandidate.Item2 == "9.9.9.9" ? "quad9" :
                        winnerCandidate.Item2 == "94.140.14.14" ? "adguard" : "cloudflare";

        var applyResult = await NetworkRepairService.SetDnsServerAsync(dnsPreset, null, progress, cancellationToken).ConfigureAwait(false);

        // Succeeded follows the DNS apply step, but the winner, IPs and latency are filled in even
        // when applying failed.
        return new AutoDnsResult
        {
            Succeeded = applyResult.Succeeded,
            WinningProvider = winner.ProviderName,
            PrimaryIp = winnerCandidate.Item2,
            SecondaryIp = winnerCandidate.Item3,
            WinningLatencyMs = winner.LatencyMs!.Value,
            AllTestedBenchmarks = benchmarks,
            Message = $"Автоматически выбран и применен быстрейший DNS: {winner.ProviderName} (задержка: {winner.LatencyMs:0.#} мс)!"
        };
    }

    /// <summary>
    /// Sends three echo requests with a 1000 ms timeout, a 32-byte zero payload, TTL 64 and the
    /// don't-fragment flag set. It averages only the successful replies, so replies of 10 ms, a
    /// timeout and 14 ms give (10+14)/2 = 12.
    /// </summary>
    private static async Task<double?> MeasureDirectLatencyAsync(string ip, CancellationToken ct)
    {
        try
        {
            using var ping = new System.Net.NetworkInformation.Ping();
            double sum = 0;
            int count = 0;
            for (int i = 0; i < 3; i++)
            {
                ct.ThrowIfCancellationRequested();
                var reply = await ping.SendPingAsync(ip, TimeSpan.FromMilliseconds(1000), new byte[32], new System.Net.NetworkInformation.PingOptions(64, true), ct).ConfigureAwait(false);
                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    sum += reply.RoundtripTime;
                    count++;
                }
                // The 40 ms pause falls between requests only, so there are two pauses and none
                // after the last request.
                if (i < 2) await Task.Delay(40, ct).ConfigureAwait(false);
            }
            // Returns null when no reply succeeded. Any exception, cancellation included, also
            // gives null; the caller's next loop check then throws for the cancellation.
            return count > 0 ? sum / count : null;
        }
        catch { return null; }
    }
}
