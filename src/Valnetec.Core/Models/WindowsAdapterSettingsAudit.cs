/*
 * Immutable record of Windows network and TCP settings as display text, with defaults for any
 * property an initializer leaves out.
 */
namespace Valnetec.Core.Models;

public sealed record WindowsAdapterSettingsAudit
{
    public string TcpWindowAutoTuning { get; init; } = "Normal";
    public string ReceiveSideScaling { get; init; } = "Enabled";
    public string CongestionProvider { get; init; } = "Default / CTCP";
    public string EcnCapability { get; init; } = "Disabled";
    public string LargeSendOffload { get; init; } = "Enabled";
    public string NagleAlgorithm { get; init; } = "Включен (пакетирование)";
    /// <summary>
    /// Defaults to false and is not computed from the properties above, so whoever creates the
    /// record must set it.
    /// </summary>
    public bool IsGamingOptimized { get; init; }
}
