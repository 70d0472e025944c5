/*
 * Runs a one-shot network check: it resolves a DNS name, sends an HTTPS HEAD request, and pings
 * both a remote host and the local IPv4 gateway, all at the same time, then merges the results
 * into one NetworkProbeResult with explanatory notes. RunAsync validates the request first. Each
 * probe turns its own timeout and expected failures into a detail message rather than throwing.
 * Ping series go through NetworkStatistics, which reduces them to median, p95, jitter and
 * no-response percentage.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Valnetec.Core.Models;
using Valnetec.Core.Services;

namespace Valnetec.Infrastructure.Services;

public static class NetworkStatistics
{
    public static PingSeriesResult Summarize(string target, IReadOnlyList<PingObservation> observations)
    {
        // Keeps only successful replies, matching the status string that PingAsync writes from
        // reply.Status.ToString(). Sample order is preserved, which the jitter calculation relies
        // on.
        var successful = observations
            .Where(s => s.Status == IPStatus.Success.ToString() && s.RoundtripMilliseconds >= 0)
            .Select(s => (double)s.RoundtripMilliseconds!.Value)
            .ToArray();
        var sorted = successful.Order().ToArray();
        // Pairs each successful RTT with the next successful one, so samples on either side of a
        // failure are compared directly. Example: RTTs 10, 14, 11 give differences 4 and 3, so
        // jitter is 3.5. With fewer than two successes the array is empty and jitter is null.
        var jitter = successful.Zip(successful.Skip(1), (a, b) => Math.Abs(a - b)).ToArray();
        // The median of an even count averages the two middle values; with 4 samples that is
        // indexes 1 and 2. P95 uses nearest rank: 20 samples give ceil(19)-1 = 18, and 3 samples
        // give ceil(2.85)-1 = 2, which is the maximum. NoResponsePercent counts every non-success,
        // including exception entries, so 2 failures out of 10 give 20%.
        return new PingSeriesResult
        {
            Target = target,
            Samples = observations.ToArray(),
            MedianMilliseconds = sorted.Length == 0 ? null : sorted.Length % 2 == 0
                ? (sorted[(sorted.Length / 2) - 1] + sorted[sorted.Length / 2]) / 2d
                : sorted[sorted.Length / 2],
            P95Milliseconds = sorted.Length == 0 ? null : sorted[Math.Min(sorted.Length - 1, (int)Math.Ceiling(sorted.Length * 0.95d) - 1)],
            JitterMilliseconds = jitter.Length == 0 ? null : jitter.Average(),
            NoResponsePercent = observations.Count == 0 ? 0d : 100d * (observations.Count - successful.Length) / observations.Count,
            Detail = successful.Length == 0
                ? "ICMP-ответов нет: блокировка, недоступность узла или таймаут. Интернет по этому результату не объявляется недоступным."
                : $"ICMP: {successful.Length}/{observations.Count} ответов. Median/p95 и средняя разница последовательных успешных RTT (jitter)."
        };
    }
}

public sealed class NetworkDiagnosticsService : INetworkDiagnosticsService
{
    /// <summary>
    /// All probes are started before anything is awaited, so they run concurrently and the total
    /// time is roughly that of the slowest probe.
    /// </summary>
    public async Task<NetworkProbeResult> RunAsync(NetworkProbeRequest request, IProgress<string>? progress = null, CancellationToken cancellationToken = default)
    {
        // Must run first, because the new Uri call below would throw on a malformed URL.
        Validate(request);
        progress?.Report($"DNS: {request.DnsHost}; HTTPS: {request.HttpsUrl}; ICMP: {request.PingHost}");

        var dnsTask = ResolveAsync(request.DnsHost, request.TimeoutMilliseconds, cancellationToken);
        var httpsTask = ProbeHttpsAsync(new Uri(request.HttpsUrl), request.TimeoutMilliseconds, cancellationToken);
        var pingTask = PingAsync(request.PingHost, request, progress, cancellationToken);
        // The gateway is looked up synchronously. When none is found, a completed null task keeps
        // the WhenAll call uniform.
        var gateway = GetGateway();
        var gatewayTask = gateway is null ? Task.FromResult<PingSeriesResult?>(null) : PingGatewayAsync(gateway, request, progress, cancellationToken);
        // If any probe faults, for example on an unexpected exception or caller cancellation,
        // WhenAll rethrows it here. The awaits that follow only unwrap results that are already
        // complete.
        await Task.WhenAll(dnsTask, httpsTask, pingTask, gatewayTask).ConfigureAwait(false);
        var dns = await dnsTask.ConfigureAwait(false);
        var https = await httpsTask.ConfigureAwait(false);
        return new NetworkProbeResult
        {
            DnsHost = request.DnsHost,
            DnsAddresses = dns.Addresses,
            DnsMilliseconds = dns.Milliseconds,
            DnsDetail = dns.Detail,
            HttpsUrl = request.HttpsUrl,
            HttpsMilliseconds = https.Milliseconds,
            HttpStatusCode = https.StatusCode,
            HttpsDetail = https.Detail,
            Remote = await pingTask.ConfigureAwait(false),
            Gateway = await gatewayTask.ConfigureAwait(false),
            Notes =
            [
                "ICMP может блокироваться узлом или сетью. Процент отсутствия ответов не доказывает потери игрового трафика.",
                "DNS измеряет системное разрешение имени, включая кэш. HTTPS измеряет получение заголовков, включая TLS; скорость загрузки не измеряется.",
                gateway is null ? "Активный IPv4-шлюз не найден; VPN/IPv6 может использовать другой маршрут." : "Шлюз выбран из активных адаптеров; это не трассировка маршрута до цели.",
            ]
        };
    }

    /// <summary>
    /// Allows 3 to 60 samples and a timeout of 250 to 10000 ms.
    /// </summary>
    public static void Validate(NetworkProbeRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.SampleCount is < 3 or > 60) throw new ArgumentOutOfRangeException(nameof(request.SampleCount), "Нужно от 3 до 60 измерений.");
        if (request.TimeoutMilliseconds is < 250 or > 10000) throw new ArgumentOutOfRangeException(nameof(request.TimeoutMilliseconds));
        foreach (var host in new[] { request.PingHost, request.DnsHost })
        {
            // 253 is the DNS name length limit. CheckHostName returns Unknown for input containing
            // a scheme or path, which is what the message refers to.
            if (string.IsNullOrWhiteSpace(host) || host.Length > 253 || Uri.CheckHostName(host) == UriHostNameType.Unknown) throw new ArgumentException("Укажите IP или доменное имя без протокола и пути.");
        }
        // Requires an absolute https URL with no user info, so no credentials are sent to the
        // probed host.
        if (!Uri.TryCreate(request.HttpsUrl, UriKind.Absolute, out var parsed) || parsed.Scheme != Uri.UriSchemeHttps || parsed.UserInfo.Length > 0)
        {
            throw new ArgumentException("Для HTTPS-проверки нужен https:// URL без имени пользователя и пароля.");
        }
    }

    private static async Task<PingSeriesResult> PingGatewayAsync(string gateway, NetworkProbeRequest request, IProgress<string>? progress, CancellationToken ct)
        => await PingAsync(gateway, request, progress, ct).ConfigureAwait(false);

    /// <summary>
    /// Sends samples one after another on a single Ping instance, with a 250 ms pause between
    /// samples but none after the last. The worst case is about SampleCount × timeout +
    /// (SampleCount − 1) × 250 ms.
    /// </summary>
    private static async Task<PingSeriesResult> PingAsync(string target, NetworkProbeRequest request, IProgress<string>? progress, CancellationToken ct)
    {
        var observations = new List<PingObservation>();
        using var ping = new Ping();
        for (var i = 0; i < request.SampleCount; i++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Sends a zeroed 32-byte payload with TTL 64 and the don't-fragment flag set.
                var reply = await ping.SendPingAsync(target, TimeSpan.FromMilliseconds(request.TimeoutMilliseconds),
                    new byte[32], new PingOptions(64, true), ct).ConfigureAwait(false);
                observations.Add(new PingObservation(i + 1, reply.Status.ToString(), reply.Status == IPStatus.Success ? reply.RoundtripTime : null));
            }
            catch (Exception ex) when (ex is PingException or System.Net.Sockets.SocketException or InvalidOperationException)
            {
                // Expected failures are recorded as a sample whose status is the exception type
                // name, so Summarize counts them as no-response. Other exceptions propagate.
                observations.Add(new PingObservation(i + 1, ex.GetType().Name, null));
            }
            progress?.Report($"ICMP {target}: {i + 1}/{request.SampleCount}");
            if (i + 1 < request.SampleCount) await Task.Delay(250, ct).ConfigureAwait(false);
        }
        return NetworkStatistics.Summarize(target, observations);
    }

    private static async Task<(IReadOnlyList<string> Addresses, double? Milliseconds, string Detail)> ResolveAsync(string host, int timeout, CancellationToken ct)
    {
        // The linked token lets either the timeout or the caller cancel the lookup. The catch
        // filter below tells the two apart: if the caller cancelled, the exception propagates.
        using var bound = CancellationTokenSource.CreateLinkedTokenSource(ct);
        bound.CancelAfter(timeout);
        // The elapsed time includes cache hits, because this measures the system resolver.
        var timer = Stopwatch.StartNew();
        try
        {
            var addresses = await Dns.GetHostAddressesAsync(host, bound.Token).ConfigureAwait(false);
            return (addresses.Select(a => a.ToString()).ToArray(), timer.Elapsed.TotalMilliseconds, "Системный DNS-резолвер: имя разрешено.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return ([], null, "DNS: истёк таймаут.");
        }
        catch (System.Net.Sockets.SocketException ex)
        {
            return ([], null, $"DNS: {ex.SocketErrorCode}.");
        }
    }

    private static async Task<(int? StatusCode, double? Milliseconds, string Detail)> ProbeHttpsAsync(Uri url, int timeout, CancellationToken ct)
    {
        // Redirects are off, so a 301 from the given URL is reported as-is instead of being
        // followed.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false };
        // When HttpClient.Timeout expires, it surfaces as an OperationCanceledException while the
        // caller token is not cancelled, so the filter below reports it as a timeout.
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(timeout) };
        using var message = new HttpRequestMessage(HttpMethod.Head, url);
        message.Headers.UserAgent.ParseAdd("VALNETEC/0.2");
        var timer = Stopwatch.StartNew();
        try
        {
            // HEAD combined with ResponseHeadersRead means the timer stops once headers arrive,
            // which covers connection, TLS and the server response.
            using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            return ((int)response.StatusCode, timer.Elapsed.TotalMilliseconds,
                $"TLS и HTTP достигнуты: HTTP {(int)response.StatusCode}. Это не проверка качества игрового соединения.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (null, null, "HTTPS: истёк таймаут.");
        }
        catch (HttpRequestException ex)
        {
            return (null, null, $"HTTPS: {ex.HttpRequestError}. Проверьте также прокси, сертификаты и доступ к этому узлу.");
        }
    }

    /// <summary>
    /// Looks at adapters that are up and not loopback, puts Ethernet first, and returns the first
    /// IPv4 gateway that is not 0.0.0.0. It returns null when there is none or when the interface
    /// query throws NetworkInformationException.
    /// </summary>
    private static string? GetGateway()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType is not NetworkInterfaceType.Loopback)
                .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : 1)
                .SelectMany(n => n.GetIPProperties().GatewayAddresses)
                .Select(g => g.Address)
                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !a.Equals(IPAddress.Any))
                ?.ToString();
        }
        catch (NetworkInformationException)
        {
            return null;
        }
    }
}
