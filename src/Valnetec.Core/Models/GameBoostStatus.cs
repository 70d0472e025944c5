namespace Valnetec.Core.Models;

/// <summary>
/// Статус оптимизации Windows и системы для режима геймминга Valnetec.
/// </summary>
public sealed record GameBoostStatus
{
    public bool IsActive { get; init; }
    /// <summary>
    /// A zero or negative value is displayed as "15.6 мс", the same as this default.
    /// </summary>
    public double TimerResolutionMs { get; init; } = 15.6;
    /// <summary>
    /// Shown in whole megabytes: 52428800 bytes formats as "50 МБ", and zero or negative shows "—".
    /// </summary>
    public long MemoryFreedBytes { get; init; }
    public int ThrottledProcessesCount { get; init; }
    public int SuspendedServicesCount { get; init; }
    public bool IsNetworkLatencyOptimized { get; init; }
    public bool CpuAffinityOptimized { get; init; }
    public string? BoostedGameProcess { get; init; }
    public DateTimeOffset? ActivatedAt { get; init; }
    /// <summary>
    /// Inactive is built from these defaults, so its message and timer value are what an unset
    /// status reports.
    /// </summary>
    public string StatusMessage { get; init; } = "Игровой режим не активен.";

    /// <summary>
    /// Форматированное значение освобожденной памяти в МБ.
    /// </summary>
    public string FormattedMemoryFreed => MemoryFreedBytes > 0
        ? FormattableString.Invariant($"{MemoryFreedBytes / (1024.0 * 1024.0):F0} МБ")
        : "—";

    /// <summary>
    /// Форматированное значение разрешения таймера в мс.
    /// </summary>
    public string FormattedTimerResolution => TimerResolutionMs > 0
        ? FormattableString.Invariant($"{TimerResolutionMs:F1} мс")
        : "15.6 мс";

    /// <summary>
    /// Предустановленный экземпляр неактивного статуса.
    /// </summary>
    public static GameBoostStatus Inactive { get; } = new();
}
