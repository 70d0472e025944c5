/*
 * Ping, DNS and HTTPS probe targets, plus sample count and timeout in milliseconds, all defaulted.
 */
namespace Valnetec.Core.Models;

public sealed record NetworkProbeRequest(
    string PingHost = "1.1.1.1",
    string DnsHost = "www.microsoft.com",
    string HttpsUrl = "https://www.microsoft.com/",
    int SampleCount = 8,
    int TimeoutMilliseconds = 1500);
