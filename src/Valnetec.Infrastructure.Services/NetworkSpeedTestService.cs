/*
 * Runs a speed test with a lag audit, pings game and service hosts, and reads Windows TCP
 * settings, all as static async methods with no instance state. The speed test first takes idle
 * pings, then runs a timed download and then a timed upload. While each transfer runs, a
 * background loop keeps probing latency. The rise in median latency under download load sets the
 * bufferbloat grade. Every latency figure comes from QuickProbeLatencyAsync, which tries ICMP
 * first and falls back to a TCP connect. When RemoteBaseAddress is set, all probes and transfers
 * are redirected to that one address.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using Valnetec.Core.Models;
using System.Linq;

namespace Valnetec.Infrastructure.Services;

/// <summary>
/// Сетевой диагностический комплекс профессионального уровня:
/// 1) Замер пропускной способности TCP (Download/Upload) через реальные HTTP-потоки.
/// 2) Аудит Bufferbloat (заторов очереди) и мониторинг нагрузки на пинг во время передачи данных.
/// 3) Измерение реального пинга до серверов Valorant/CS2 и сайтов с учетом потерь (ICMP, при неудаче — TcpClient).
/// 4) Аудит настроек сетевого стека Windows (TCP Window Scaling, RSS, ECN, Nagle).
/// </summary>
public static class NetworkSpeedTestService
{
    // Единый общий HttpClient с ограниченным временем жизни соединений и короткими тайм-аутами
    private static readonly HttpClient HttpClient = new HttpClient(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        ConnectTimeout = TimeSpan.FromSeconds(4),
        ResponseDrainTimeout = TimeSpan.FromSeconds(2)
    })
    {
        // The 15 s overall limit is a ceiling only: the download and upload phases cancel
        // themselves much earlier through their own linked tokens.
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// Null (the default) measures against the real remote hosts named below. When set, every probe
    /// host (idle, loaded and game-server pings, their TCP fallback port) and the download/upload
    /// URLs point at this one address instead, so a run can measure against a local server that
    /// serves __down?bytes=N and __up.
    /// </summary>
    public static Uri? RemoteBaseAddress { get; set; }

    private static string Remote(string url) =>
        RemoteBaseAddress is null ? url : new Uri(RemoteBaseAddress, new Uri(url).PathAndQuery.TrimStart('/')).ToString();

    /// <summary>
    /// Выполняет полноценный профессиональный SpeedTest и Bufferbloat аудит реального подключения (TCP HTTP потоки).
    /// Измеряет чистый пинг, затем пинг во время полной загрузки, высчитывает задержку буфера роутера и расшифровывает причины фризов.
    /// </summary>
    public static async Task<(InternetSpeedTestResult SpeedResult, NetworkLagQualityAudit LagAudit)> RunSpeedAndLagTestAsync(IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // The method runs three phases in order: idle probes, download, then upload. Each transfer
        // phase ends with its own probe loop, so loaded pings from one phase never mix with the
        // other.
        progress?.Report("Замер пинга, джиттера и стабильности в спокойном состоянии…");

        var idlePings = new List<double>();
        int failedIdlePings = 0;
        // Idle probes rotate over these three addresses, so six probes hit each host twice.
        string[] probeTargets = new[] { "1.1.1.1", "8.8.8.8", "77.88.8.8" };

        // If ct fires during one of the Task.Delay pauses, an OperationCanceledException leaves
        // the whole method; the IsCancellationRequested check only catches cancellation between
        // iterations.
        for (int i = 0; i < 6; i++)
        {
            if (ct.IsCancellationRequested) break;
            double? p = await QuickProbeLatencyAsync(probeTargets[i % probeTargets.Length], ct).ConfigureAwait(false);
            if (p.HasValue)
                idlePings.Add(p.Value);
            else
                failedIdlePings++;
            await Task.Delay(80, ct).ConfigureAwait(false);
        }

        double? minP = idlePings.Count > 0 ? idlePings.Min() : null;
        double? maxP = idlePings.Count > 0 ? idlePings.Max() : null;
        double? idleP = idlePings.Count > 0 ? Math.Round(Median(idlePings), 1) : null;
        double jitter = CalculateJitter(idlePings);
        // Loss counts probes where both ICMP and TCP failed. For example, 5 replies and 1 failure
        // give 1/6·100 = 16.7 %. With no probes at all, loss stays 0.
        double lossPercent = idlePings.Count + failedIdlePings > 0 ? Math.Round((double)failedIdlePings / (idlePings.Count + failedIdlePings) * 100, 1) : 0;

        progress?.Report("SpeedTest: измерение скорости скачивания (Download)…");

        double dlSpeed = 0;
        double dlMb = 0;
        double? dlPing = null;
        double dlDuration = 0;

        string? speedError = null;

        // The download gets its own token, linked to ct, so the 2.5 s cutoff stops only this phase
        // and the probe loop that runs alongside it.
        using var downloadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var downloadLoadedPings = new List<double>();
        long totalBytesRead = 0;
        try
        {
            var dlSw = Stopwatch.StartNew();
            downloadCts.CancelAfter(TimeSpan.FromSeconds(2.5));

            // The loop probes every 120 ms for as long as the transfer lasts. It is the only
            // writer to downloadLoadedPings, and that list is read only after this task has been
            // awaited.
            var pingLoadTask = Task.Run(async () =>
            {
                while (!downloadCts.Token.IsCancellationRequested)
                {
                    try
                    {
                        double? p = await QuickProbeLatencyAsync("1.1.1.1", downloadCts.Token).ConfigureAwait(false);
                        if (p.HasValue) downloadLoadedPings.Add(p.Value);
                        await Task.Delay(120, downloadCts.Token).ConfigureAwait(false);
                    }
                    catch { break; }
                }
            }, downloadCts.Token);

            // Two parallel streams of 10 MB each are opened to fill the link. The byte count is
            // shared between them, so the speed reflects their combined throughput.
            var downloadUrls = new[] { Remote("https://speed.cloudflare.com/__down?bytes=10000000"), Remote("https://speed.cloudflare.com/__down?bytes=10000000") };
            var tasks = downloadUrls.Select(async url =>
            {
                try
                {
                    // ResponseHeadersRead returns as soon as headers arrive, so the body is
                    // counted chunk by chunk as it streams. Without it, the whole 10 MB would be
                    // buffered before any timing.
                    using var response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, downloadCts.Token).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode) return;

                    using var stream = await response.Content.ReadAsStreamAsync(downloadCts.Token).ConfigureAwait(false);
                    byte[] buffer = new byte[65536];
                    int bytesRead;
                    while ((bytesRead = await stream.ReadAsync(buffer, downloadCts.Token).ConfigureAwait(false)) > 0)
                    {
                        // Interlocked is needed because both download tasks add to the same
                        // counter at the same time.
                        Interlocked.Add(ref totalBytesRead, bytesRead);
                        if (downloadCts.Token.IsCancellationRequested) break;
                    }
                }
                catch (OperationCanceledException) { /* ожидаемо в конце теста */ }
                catch (Exception ex)
                {
                    speedError = ex.Message;
                }
            });

            await Task.WhenAll(tasks).ConfigureAwait(false);
            // The duration is the transfer's, and cancelling ends the probe loop with it, so the
            // loaded pings are only those taken under load.
            dlSw.Stop();
            downloadCts.Cancel();

            // The probe loop normally ends through cancellation, so its exception is swallowed
            // here.
            try { await pingLoadTask.ConfigureAwait(false); } catch { }

            // The 0.1 s floor keeps an immediate failure from dividing by zero.
            dlDuration = Math.Max(0.1, dlSw.Elapsed.TotalSeconds);
            dlMb = Math.Round(totalBytesRead / 1048576.0, 2);
            // The result is megabits per second with decimal mega. For example, 20,000,000 bytes
            // in 2.5 s give 160,000,000 / 2,500,000 = 64.0 Mbps. dlMb instead uses binary
            // megabytes, so the same bytes show as 19.07.
            dlSpeed = Math.Round((totalBytesRead * 8.0) / (dlDuration * 1000000.0), 1);
            if (downloadLoadedPings.Count > 0) dlPing = Math.Round(Median(downloadLoadedPings), 1);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            speedError = ex.Message;
        }

        progress?.Report("SpeedTest: измерение скорости отдачи (Upload)…");

        double ulSpeed = 0;
        double ulMb = 0;
        double? ulPing = null;

        using var uploadCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var uploadLoadedPings = new List<double>();
        try
        {
            var ulSw = Stopwatch.StartNew();
            // Upload gets a 3 s budget. The probe loop below pauses 200 ms between probes, so it
            // takes fewer samples than the download loop.
            uploadCts.CancelAfter(TimeSpan.FromSeconds(3.0));

            var pingLoadTask = Task.Run(async () =>
            {
                while (!uploadCts.Token.IsCancellationRequested)
                {
                    try
                    {
                        double? p = await QuickProbeLatencyAsync("1.1.1.1", uploadCts.Token).ConfigureAwait(false);
                        if (p.HasValue) uploadLoadedPings.Add(p.Value);
                        await Task.Delay(200, uploadCts.Token).ConfigureAwait(false);
                    }
                    catch { break; }
                }
            }, uploadCts.Token);

            // A single 2 MiB random payload is posted once. Random bytes keep any compression
            // along the path from shrinking the transfer.
            byte[] payload = new byte[2 * 1024 * 1024];
            new Random().NextBytes(payload);

            long bytesSent = 0;
            try
            {
                using var content = new ByteArrayContent(payload);
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");

                using var response = await HttpClient.PostAsync(Remote("https://speed.cloudflare.com/__up"), content, uploadCts.Token).ConfigureAwait(false);
                // Bytes count only when the POST finishes with a success status. If the 3 s cutoff
                // cancels it, bytesSent stays 0 and the upload speed reports 0.
                if (response.IsSuccessStatusCode)
                    bytesSent += payload.Length;
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                if (string.IsNullOrEmpty(speedError)) speedError = ex.Message;
            }

            // Timing stops before the loop is cancelled, so the duration covers the POST alone.
            // For example, 2,097,152 bytes in 0.8 s give 16,777,216 / 800,000 ≈ 21.0 Mbps.
            ulSw.Stop();
            uploadCts.Cancel();
            try { await pingLoadTask.ConfigureAwait(false); } catch { }

            double ulDuration = Math.Max(0.1, ulSw.Elapsed.TotalSeconds);
            ulMb = Math.Round(bytesSent / 1048576.0, 2);
            ulSpeed = Math.Round((bytesSent * 8.0) / (ulDuration * 1000000.0), 1);
            if (uploadLoadedPings.Count > 0) ulPing = Math.Round(Median(uploadLoadedPings), 1);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (string.IsNullOrEmpty(speedError)) speedError = ex.Message;
        }

        // 3. Расчет уровня толерантности очереди роутера (Bufferbloat — заторы буфера)
        double? buffer = null;
        // Bufferbloat is the rise of the download-loaded median over the idle median, floored at
        // 0. The upload-loaded ping takes no part in it. For example, 48.3 − 20.1 = 28.2 ms gives
        // grade B.
        if (dlPing.HasValue && idleP.HasValue)
        {
            buffer = Math.Max(0, Math.Round(dlPing.Value - idleP.Value, 1));
        }

        // When no loaded or idle median exists, the grade stays "A" and only the verdict reflects
        // packet loss.
        string grade = "A";
        string verdict;
        if (buffer.HasValue)
        {
            if (buffer <= 5)
            {
                grade = "A+";
                verdict = "Идеальное качество: пинг стабилен и не растет даже при максимальной загрузке сети (FQ-CoDel/SQM).";
            }
            else if (buffer <= 15)
            {
                grade = "A";
                verdict = "Отличное качество: роутер минимально буферизует очередь, задержка почти не ощущается.";
            }
            else if (buffer <= 35)
            {
                grade = "B";
                verdict = "Хорошее соединение: умеренное увеличение задержки (+15..35 мс) при активном скачивании.";
            }
            else if (buffer <= 75)
            {
                grade = "C";
                verdict = "Заметный Bufferbloat: в играх возможны фризы и микротелепорты, если в сети качаются файлы.";
            }
            else if (buffer <= 150)
            {
                grade = "D";
                verdict = "Высокий Bufferbloat: роутер задерживает пакеты на +75..150 мс при любой фоновой нагрузке.";
            }
            else
            {
                grade = "F";
                verdict = "Критический Bufferbloat (+150+ мс): роутер создает огромную очередь буфера, вызывая тяжелые лаги.";
            }
        }
        else
        {
            // This branch is reached only when no bufferbloat figure could be computed. It then
            // speaks to packet loss alone.
            verdict = lossPercent > 0 ? $"Обнаружены потери пакетов ({lossPercent}%)! Проверьте кабель Ethernet или сигнал Wi-Fi." : "Задержка в пределах нормы.";
        }

        var speedResult = new InternetSpeedTestResult
        {
            DownloadMbps = dlSpeed,
            UploadMbps = ulSpeed,
            IdlePingMs = idleP,
            DownloadLoadedPingMs = dlPing,
            UploadLoadedPingMs = ulPing,
            DownloadedMb = dlMb,
            UploadedMb = ulMb,
            DurationSeconds = Math.Round(dlDuration, 1),
            ServerProvider = "Cloudflare Edge CDN (Global Anycast)"
        };

        // The run counts as a success if either direction moved data, even if the other direction
        // recorded an error message.
        bool hasSpeed = speedResult.DownloadMbps > 0 || speedResult.UploadMbps > 0;
        speedResult = speedResult with { IsSuccess = hasSpeed, ErrorMessage = speedError ?? string.Empty };

        var lagAudit = new NetworkLagQualityAudit
        {
            IdlePingMs = idleP,
            MinPingMs = minP,
            MaxPingMs = maxP,
            JitterMs = jitter,
            PacketLossPercent = lossPercent,
            BufferbloatGrade = grade,
            BufferbloatIncreaseMs = buffer,
            LagVerdict = verdict
        };

        return (speedResult, lagAudit);
    }

    /// <summary>
    /// Измерение реального пинга до игровых/глобальных серверов (без HTTP overhead).
    /// Позволяет точно определить проблемы маршрутизации к CS2 (Steam Datagram Relay) или Valorant.
    /// </summary>
    public static async Task<IReadOnlyList<GameServerBenchmarkEntry>> PingGamingServersAsync(CancellationToken ct = default)
    {
        // Each entry is game, region label, then host. When RemoteBaseAddress is set, the probes
        // go to that address instead, but the reported Host still shows the name listed here.
        var targets = new[]
        {
            ("Counter-Strike 2", "Франкфурт (EU Central)", "vie.valve.net"),
            ("Counter-Strike 2", "Стокгольм (EU North)", "155.133.252.1"),
            ("Counter-Strike 2", "Варшава (EU East)", "155.133.238.1"),
            ("Valorant / Riot", "Франкфурт (EU)", "162.249.72.1"),
            ("Discord Voice", "Европа / Voice Gateway", "voice.discord.gg"),
            ("Telegram CDN", "Европа (DC4)", "149.154.167.99"),
            ("Серверы РФ / DNS", "Москва (Яндекс)", "77.88.8.8"),
            ("DNS Anycast", "Cloudflare (1.1.1.1)", "1.1.1.1")
        };

        var results = new List<GameServerBenchmarkEntry>();

        foreach (var (game, region, host) in targets)
        {
            if (ct.IsCancellationRequested) break;

            var pings = new List<double>();
            int failedCount = 0;

            // Each host gets three probes 40 ms apart. As in the idle loop, cancelling ct during
            // the delay throws out of the method.
            for (int i = 0; i < 3; i++)
            {
                double? p = await QuickProbeLatencyAsync(host, ct).ConfigureAwait(false);
                if (p.HasValue) pings.Add(p.Value);
                else failedCount++;

                await Task.Delay(40, ct).ConfigureAwait(false);
            }

            double? median = pings.Count > 0 ? Math.Round(Median(pings), 1) : null;
            // The denominator is always 3 here. One failure gives 33.3 %, two give 66.7 %, and
            // three give 100 % with a null median.
            double loss = Math.Round((double)failedCount / (pings.Count + failedCount) * 100, 1);

            string status = median switch
            {
                null => "Не отвечает (ICMP фильтр)",
                < 25 => "Киберспорт (<25 мс) 🟢",
                < 50 => "Отлично (<50 мс) 🟢",
                < 85 => "Хорошо (<85 мс) 🟡",
                _ => "Высокий пинг (>85 мс) 🔴"
            };

            // A single failed probe (33 %) already passes the 15 % threshold. The suffix rounds to
            // whole percent, for example "(потери 33%)".
            if (loss > 15) status += $" (потери {loss:0}%)";

            results.Add(new GameServerBenchmarkEntry
            {
                GameTitle = game,
                Region = region,
                Host = host,
                PingMs = median,
                PacketLossPercent = loss,
                Status = status
            });
        }

        return results;
    }

    /// <summary>
    /// Аудит настроек сетевого стека Windows (TCP Window Scaling, Receive-Side Scaling, ECN, Nagle).
    /// Считывает реальные конфигурации стека TCP/IP на этом ПК через netsh и реестр Windows.
    /// </summary>
    public static async Task<WindowsAdapterSettingsAudit> AuditWindowsTcpSettingsAsync(CancellationToken ct = default)
    {
        // These defaults are returned for every value that netsh or the registry cannot supply.
        string autoTuning = "Normal";
        string rss = "Enabled";
        string congestion = "CTCP / Default";
        string ecn = "Disabled";
        string lso = "Enabled";
        string nagle = "Включен (пакетирование по умолчанию)";
        bool isOptimized = false;

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = "netsh.exe",
                Arguments = "interface tcp show global",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = Process.Start(psi);
            if (proc != null)
            {
                // Output is read to the end before waiting for exit, so a full stdout pipe cannot
                // stall the child process. Cancelling ct throws inside this try, and the bare
                // catch turns that into a normal return with the defaults.
                string output = await proc.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false);
                await proc.WaitForExitAsync(ct).ConfigureAwait(false);

                // The patterns match the English netsh labels, and \w+ keeps only the first word
                // of each value, for example "normal". On output in another language nothing
                // matches and the defaults remain.
                var autoTuningMatch = Regex.Match(output, @"Auto-Tuning Level\s*:\s*(\w+)", RegexOptions.IgnoreCase);
                if (autoTuningMatch.Success) autoTuning = autoTuningMatch.Groups[1].Value.Trim();

                var rssMatch = Regex.Match(output, @"Receive-Side Scaling State\s*:\s*(\w+)", RegexOptions.IgnoreCase);
                if (rssMatch.Success) rss = rssMatch.Groups[1].Value.Trim();

                var congestionMatch = Regex.Match(output, @"Congestion Control Provider\s*:\s*(\w+)", RegexOptions.IgnoreCase);
                if (congestionMatch.Success) congestion = congestionMatch.Groups[1].Value.Trim();

                var ecnMatch = Regex.Match(output, @"ECN Capability\s*:\s*(\w+)", RegexOptions.IgnoreCase);
                if (ecnMatch.Success) ecn = ecnMatch.Groups[1].Value.Trim();
            }
        }
        catch { /* при ошибке остаются значения по умолчанию */ }

        try
        {
            // Each subkey under Interfaces holds one network interface's TCP/IP parameters, and
            // every one is checked.
            using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces");
            if (key != null)
            {
                foreach (var subKeyName in key.GetSubKeyNames())
                {
                    using var adapterKey = key.OpenSubKey(subKeyName);
                    if (adapterKey != null)
                    {
                        var ackVal = adapterKey.GetValue("TcpAckFrequency");
                        var nodelayVal = adapterKey.GetValue("TCPNoDelay");

                        // The value may be stored as a DWORD, which arrives as int, or as a
                        // string. Either form equal to 1 counts.
                        bool hasAck = (ackVal is int a && a == 1) || (ackVal as string == "1");
                        bool hasNoDelay = (nodelayVal is int n && n == 1) || (nodelayVal as string == "1");

                        // The first interface with either TcpAckFrequency or TCPNoDelay set to 1
                        // marks the machine as optimized, and the search stops. The message names
                        // TCPNoDelay even when only TcpAckFrequency matched.
                        if (hasAck || hasNoDelay)
                        {
                            nagle = "Отключен для минимизации задержки (TCPNoDelay = 1)";
                            isOptimized = true;
                            break;
                        }
                    }
                }
            }
        }
        catch { }

        return new WindowsAdapterSettingsAudit
        {
            TcpWindowAutoTuning = autoTuning,
            ReceiveSideScaling = rss,
            CongestionProvider = congestion,
            EcnCapability = ecn,
            LargeSendOffload = lso,
            NagleAlgorithm = nagle,
            IsGamingOptimized = isOptimized
        };
    }

    private static async Task<double?> QuickProbeLatencyAsync(string hostOrIp, CancellationToken ct)
    {
        // With an override set, the given host is ignored and every probe goes to the override's
        // host.
        hostOrIp = RemoteBaseAddress?.Host ?? hostOrIp;
        try
        {
            using var ping = new System.Net.NetworkInformation.Ping();
            // ICMP uses a 1200 ms timeout, TTL 64, the don't-fragment flag and a 32-byte zero
            // payload. Any non-success status, or an exception where ICMP is blocked, falls
            // through to the TCP attempt.
            var reply = await ping.SendPingAsync(hostOrIp, TimeSpan.FromMilliseconds(1200), new byte[32], new PingOptions(64, true), ct).ConfigureAwait(false);
            if (reply.Status == IPStatus.Success)
                return reply.RoundtripTime;
        }
        catch { }

        try
        {
            using var client = new TcpClient();
            var sw = Stopwatch.StartNew();
            // The TCP fallback times a full handshake to port 443, or to the override's port. That
            // handshake-based figure is reported in place of the ICMP round trip.
            var connectTask = client.ConnectAsync(hostOrIp, RemoteBaseAddress?.Port ?? 443, ct).AsTask();
            var timeoutTask = Task.Delay(1200, ct);

            var winner = await Task.WhenAny(connectTask, timeoutTask).ConfigureAwait(false);
            // A connect that loses the race to the 1200 ms timer counts as a failure, and the
            // method returns null. So do a refused connection and a cancelled token, both
            // swallowed by the catch.
            if (winner == connectTask && client.Connected)
            {
                sw.Stop();
                return sw.Elapsed.TotalMilliseconds;
            }
        }
        catch { }

        return null;
    }

    private static double Median(List<double> values)
    {
        // An empty list yields 0, but every caller checks Count first, so that value is never
        // reported.
        if (values.Count == 0) return 0;
        var sorted = values.OrderBy(v => v).ToList();
        // An even count averages the two middle values. For example, 10, 11, 12, 30 gives mid = 2
        // and (11 + 12) / 2 = 11.5. An odd count takes the centre value.
        int mid = sorted.Count / 2;
        if (sorted.Count % 2 == 0)
            return (sorted[mid - 1] + sorted[mid]) / 2;
        return sorted[mid];
    }

    private static double CalculateJitter(List<double> pings)
    {
        // Jitter is the mean absolute difference between consecutive pings, in the order they were
        // taken. For example, 10, 14, 12 gives (4 + 2) / 2 = 3.0. Fewer than two samples give 0.
        if (pings.Count < 2) return 0;
        double sumDiff = 0;
        for (int i = 1; i < pings.Count; i++)
        {
            sumDiff += Math.Abs(pings[i] - pings[i - 1]);
        }
        return Math.Round(sumDiff / (pings.Count - 1), 1);
    }
}
