namespace Valnetec.Core.Models;

/// <summary>
/// Сетевой адаптер. Type holds the NetworkInterfaceType name ("Ethernet", "Wireless80211",
/// "Loopback", ...) and Status the OperationalStatus name.
/// </summary>
public sealed record NetworkAdapterInfo
{
    public string Name { get; init; } = "";
    public string Type { get; init; } = "";
    public string Status { get; init; } = "";
    public bool IsUp { get; init; }
    public IReadOnlyList<string> IpAddresses { get; init; } = Array.Empty<string>();
}
