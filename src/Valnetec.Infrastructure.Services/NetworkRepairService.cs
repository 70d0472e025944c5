using System.Diagnostics;
using System.Net.NetworkInformation;

namespace Valnetec.Infrastructure.Services;

/// <summary>
/// Windows network repairs run through netsh.exe. Changing adapter DNS needs an elevated process.
/// </summary>
public static class NetworkRepairService
{
    /// <summary>
    /// The presets NetworkQosService picks from; each carries the primary and secondary server of
    /// the provider it benchmarks.
    /// </summary>
    private static readonly Dictionary<string, (string Primary, string Secondary)> DnsPresets = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cloudflare"] = ("1.1.1.1", "1.0.0.1"),
        ["google"] = ("8.8.8.8", "8.8.4.4"),
        ["yandex"] = ("77.88.8.8", "77.88.8.1"),
        ["quad9"] = ("9.9.9.9", "149.112.112.112"),
        ["adguard"] = ("94.140.14.14", "94.140.15.15"),
    };

    /// <summary>
    /// Sets the preset's two IPv4 DNS servers as static servers on the named adapter, or on every
    /// active adapter when adapterName is null. Succeeds only when netsh accepted both servers on
    /// every adapter it was run for.
    /// </summary>
    public static async Task<NetworkActionResult> SetDnsServerAsync(
        string preset,
        string? adapterName = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (!DnsPresets.TryGetValue(preset, out var servers))
            return new NetworkActionResult(false, $"Неизвестный DNS-пресет: {preset}.");

        try
        {
            // Adapters are addressed by their IPv4 interface index, which netsh accepts as name=,
            // so adapter names with spaces or quotes need no escaping.
            var adapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                    && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                    && (adapterName is null || string.Equals(n.Name, adapterName, StringComparison.OrdinalIgnoreCase))
                    && n.Supports(NetworkInterfaceComponent.IPv4))
                .Select(n => (n.Name, Index: n.GetIPProperties().GetIPv4Properties().Index))
                .ToList();
            if (adapters.Count == 0)
                return new NetworkActionResult(false, adapterName is null
                    ? "Активные сетевые адаптеры не найдены."
                    : $"Активный адаптер «{adapterName}» не найден.");

            var failed = new List<string>();
            foreach (var (name, index) in adapters)
            {
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report($"DNS {servers.Primary}, {servers.Secondary} → {name}…");
                // The first command replaces the adapter's DNS list with the primary server, the
                // second appends the secondary one behind it.
                var ok = await RunNetshAsync($"interface ipv4 set dnsservers name={index} source=static address={servers.Primary} register=primary validate=no", cancellationToken).ConfigureAwait(false)
                    && await RunNetshAsync($"interface ipv4 add dnsservers name={index} address={servers.Secondary} index=2 validate=no", cancellationToken).ConfigureAwait(false);
                if (!ok) failed.Add(name);
            }

            return failed.Count == 0
                ? new NetworkActionResult(true, $"DNS {servers.Primary} / {servers.Secondary} применён: {string.Join(", ", adapters.Select(a => a.Name))}.")
                : new NetworkActionResult(false, $"Не удалось назначить DNS для: {string.Join(", ", failed)}. Требуются права администратора.");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new NetworkActionResult(false, $"Ошибка смены DNS: {ex.Message}");
        }
    }

    /// <summary>True when netsh started and exited with code 0.</summary>
    private static async Task<bool> RunNetshAsync(string arguments, CancellationToken ct)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = "netsh.exe",
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var p = Process.Start(startInfo);
        if (p is null) return false;
        await p.WaitForExitAsync(ct).ConfigureAwait(false);
        return p.ExitCode == 0;
    }
}
