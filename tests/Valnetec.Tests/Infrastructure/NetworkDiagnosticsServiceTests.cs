/*
 * Tests the network diagnostics service: name resolution, an HTTPS HEAD request, ICMP samples,
 * request validation and the statistics that summarize the samples. The HTTPS tests start one or
 * two LoopbackTlsServer instances on free ports, point the probe URL at them, and read both the
 * result and what the server received. Validate and NetworkStatistics.Summarize are checked
 * directly with fixed inputs and no network.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Valnetec.Core.Models;
using Valnetec.Infrastructure.Services;

namespace Valnetec.Tests.Infrastructure;

/// <summary>
/// RunAsync also pings the default gateway, so these tests run only where there is none (the
/// loopback-only namespace of .ci/run) and talk to 127.0.0.1 alone. The trusted-certificate test
/// adds its self-signed certificate to the user's root store for its run, hence the collection.
/// </summary>
[Collection(ProcessEnvironmentCollection.Name)]
public sealed class NetworkDiagnosticsServiceTests
{
    [Fact]
    public async Task LoopbackProbeResolvesReachesHttpsAndPings()
    {
        // Stops the test when a default IPv4 gateway exists, before anything is installed.
        AssertNoGateway();
        using var cert = CreateLoopbackCertificate();
        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // A copy loaded from the raw bytes, without the private key, goes into the store. The same
        // copy is removed in finally, so the store is restored even when an assertion fails.
        using var trusted = X509CertificateLoader.LoadCertificate(cert.RawData);
        store.Add(trusted);
        try
        {
            await using var server = new LoopbackTlsServer(cert, answer: true);
            var progress = new Recorder();

            var result = await new NetworkDiagnosticsService().RunAsync(
                new NetworkProbeRequest("127.0.0.1", "localhost", $"https://127.0.0.1:{server.Port}/health", 3, 3000), progress);

            Assert.Contains("127.0.0.1", result.DnsAddresses);
            Assert.NotNull(result.DnsMilliseconds);
            Assert.Equal(204, result.HttpStatusCode);
            Assert.NotNull(result.HttpsMilliseconds);
            Assert.StartsWith("TLS и HTTP достигнуты: HTTP 204", result.HttpsDetail);
            Assert.StartsWith("HEAD /health HTTP/1.1", server.FirstRequestLine);
            Assert.Equal("127.0.0.1", result.Remote.Target);
            Assert.Equal([1, 2, 3], result.Remote.Samples.Select(s => s.Index));
            Assert.All(result.Remote.Samples, s => Assert.Equal("Success", s.Status));
            Assert.Equal(0, result.Remote.NoResponsePercent);
            Assert.NotNull(result.Remote.MedianMilliseconds);
            // With no gateway there is no gateway series, and a note explains why.
            Assert.Null(result.Gateway);
            Assert.Contains(result.Notes, n => n.StartsWith("Активный IPv4-шлюз не найден"));
            // The progress message carries the answered and total sample counts.
            Assert.Contains("ICMP 127.0.0.1: 3/3", progress.Messages);
        }
        finally
        {
            store.Remove(trusted);
        }
    }

    [Fact]
    public async Task HttpsFailuresAreReportedWithoutStatusOrTime()
    {
        AssertNoGateway();
        using var cert = CreateLoopbackCertificate();
        // An untrusted certificate fails TLS; a server that never answers runs into the timeout.
        await using var untrusted = new LoopbackTlsServer(cert, answer: true);
        await using var silent = new LoopbackTlsServer(cert, answer: false);
        var service = new NetworkDiagnosticsService();

        var bad = await service.RunAsync(new NetworkProbeRequest("127.0.0.1", "localhost", $"https://127.0.0.1:{untrusted.Port}/", 3, 3000));
        // The silent server gets a 300 ms timeout, which it always exceeds because it never starts
        // the TLS handshake.
        var slow = await service.RunAsync(new NetworkProbeRequest("127.0.0.1", "localhost", $"https://127.0.0.1:{silent.Port}/", 3, 300));

        Assert.Null(bad.HttpStatusCode);
        Assert.Null(bad.HttpsMilliseconds);
        Assert.StartsWith("HTTPS: SecureConnectionError", bad.HttpsDetail);
        Assert.Null(slow.HttpStatusCode);
        Assert.Null(slow.HttpsMilliseconds);
        Assert.Equal("HTTPS: истёк таймаут.", slow.HttpsDetail);
        // The HTTPS failure leaves the other probes alone.
        Assert.Equal(0, slow.Remote.NoResponsePercent);
    }

    [Fact]
    public void ValidateRefusesOutOfRangeSamplesHostsWithPathsAndNonHttpsUrls()
    {
        // The fourth argument is the sample count and the fifth a timeout in milliseconds. 3
        // samples with 250 ms pass, while 2 samples or 10001 ms throw ArgumentOutOfRangeException.
        NetworkDiagnosticsService.Validate(new NetworkProbeRequest("127.0.0.1", "localhost", "https://127.0.0.1:8443/", 3, 250));

        Assert.Throws<ArgumentOutOfRangeException>(() => NetworkDiagnosticsService.Validate(new("127.0.0.1", "localhost", "https://127.0.0.1/", 2)));
        Assert.Throws<ArgumentOutOfRangeException>(() => NetworkDiagnosticsService.Validate(new("127.0.0.1", "localhost", "https://127.0.0.1/", 3, 10001)));
        // A host with a path, a plain http URL and a URL with user info each throw
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => NetworkDiagnosticsService.Validate(new("localhost/status", "localhost", "https://127.0.0.1/")));
        Assert.Throws<ArgumentException>(() => NetworkDiagnosticsService.Validate(new("127.0.0.1", "localhost", "http://127.0.0.1/")));
        Assert.Throws<ArgumentException>(() => NetworkDiagnosticsService.Validate(new("127.0.0.1", "localhost", "https://user:pw@127.0.0.1/")));
    }

    [Fact]
    public void SummarizeSkipsFailedSamplesForPercentilesAndJitter()
    {
        var series = NetworkStatistics.Summarize("127.0.0.1",
        [
            new(1, "Success", 20), new(2, "TimedOut", null), new(3, "Success", 30), new(4, "Success", 25),
        ]);
        // The successful times sorted are 20, 25, 30, so the median is 25 and the 95th percentile
        // falls on 30.
        Assert.Equal(25, series.MedianMilliseconds);
        Assert.Equal(30, series.P95Milliseconds);
        // |30 - 20| and |25 - 30|: the timeout between 20 and 30 makes them neighbours.
        Assert.Equal(7.5, series.JitterMilliseconds);
        // One sample with no response out of four is 25%.
        Assert.Equal(25, series.NoResponsePercent);
        Assert.StartsWith("ICMP: 3/4 ответов", series.Detail);

        var even = NetworkStatistics.Summarize("h", [new(1, "Success", 10), new(2, "Success", 20), new(3, "PingException", null)]);
        // With two successes, the median is the mean of the middle pair: (10 + 20) / 2 = 15.
        Assert.Equal(15, even.MedianMilliseconds);
        Assert.Equal(20, even.P95Milliseconds);

        var none = NetworkStatistics.Summarize("h", [new(1, "TimedOut", null), new(2, "DestinationHostUnreachable", null)]);
        // With no successes, every time statistic is null rather than zero.
        Assert.Null(none.MedianMilliseconds);
        Assert.Null(none.P95Milliseconds);
        Assert.Null(none.JitterMilliseconds);
        Assert.Equal(100, none.NoResponsePercent);
        Assert.StartsWith("ICMP-ответов нет", none.Detail);
    }

    private static void AssertNoGateway()
    {
        // Only interfaces that are up and not loopback count, and only their IPv4 gateways other
        // than 0.0.0.0.
        var gateways = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().GatewayAddresses)
            .Where(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
        Assert.True(!gateways.Any(), "Run in the loopback-only namespace (.ci/run): RunAsync would ping the default gateway.");
    }

    private static X509Certificate2 CreateLoopbackCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256);
        var san = new SubjectAlternativeNameBuilder();
        san.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(san.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
    }

    private sealed class Recorder : IProgress<string>
    {
        /// <summary>
        /// A concurrent queue lets Report be called from other threads while the test reads
        /// Messages.
        /// </summary>
        public ConcurrentQueue<string> Messages { get; } = new();
        public void Report(string value) => Messages.Enqueue(value);
    }

    /// <summary>TLS on a free loopback port; answers every request with 204, or never answers.</summary>
    private sealed class LoopbackTlsServer : IAsyncDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port, which Port reads back after Start.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly CancellationTokenSource _stop = new();
        private readonly Task _loop;

        public LoopbackTlsServer(X509Certificate2 cert, bool answer)
        {
            _listener.Start();
            _loop = Task.Run(async () =>
            {
                while (!_stop.IsCancellationRequested)
                {
                    using var client = await _listener.AcceptTcpClientAsync(_stop.Token);
                    // The silent mode holds the accepted connection without a handshake until the
                    // server stops. The cancelled delay then throws and ends the loop.
                    if (!answer)
                    {
                        await Task.Delay(Timeout.Infinite, _stop.Token);
                    }
                    // Handshake and stream failures, such as a client rejecting the untrusted
                    // certificate, are swallowed so the loop goes on to the next connection.
                    try
                    {
                        await using var tls = new SslStream(client.GetStream());
                        await tls.AuthenticateAsServerAsync(cert);
                        var reader = new StreamReader(tls, Encoding.ASCII);
                        // Only the first request line is recorded; later requests leave it as it
                        // is.
                        FirstRequestLine ??= await reader.ReadLineAsync(_stop.Token);
                        // Reads and discards header lines up to the blank line that ends them.
                        while (!string.IsNullOrEmpty(await reader.ReadLineAsync(_stop.Token))) { }
                        // Connection: close tells the client not to reuse the connection, which
                        // the using declarations close after this response.
                        await tls.WriteAsync("HTTP/1.1 204 No Content\r\nConnection: close\r\n\r\n"u8.ToArray(), _stop.Token);
                    }
                    catch (Exception ex) when (ex is IOException or System.Security.Authentication.AuthenticationException) { }
                }
            });
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
        public string? FirstRequestLine { get; private set; }

        public async ValueTask DisposeAsync()
        {
            // Cancelling ends a pending accept or delay, and stopping the listener releases the
            // port. The loop's expected shutdown exceptions are then swallowed before the token
            // source is disposed.
            _stop.Cancel();
            _listener.Stop();
            try { await _loop; } catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { }
            _stop.Dispose();
        }
    }
}
