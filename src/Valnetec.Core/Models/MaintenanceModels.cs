/*
 * Immutable records that describe a maintenance plan: previews of files to clean up, startup
 * entries it can manage, and progress counts reported while its actions run.
 */
using System.Security.Cryptography;

namespace Valnetec.Core.Models;

public sealed record CleanupFilePreview(string ActionId, string FileName, string FullPath, long Bytes, DateTimeOffset LastWriteAt);

public sealed record ManagedStartupEntry
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Command { get; init; } = "";
    public string Source { get; init; } = "";
    /// <summary>
    /// Nullable, so null leaves the enabled state unset, distinct from a known false.
    /// </summary>
    public bool? IsEnabled { get; init; }
    public bool CanDisable { get; init; }
    public string ProtectionReason { get; init; } = "";
    public string Publisher { get; init; } = "";
    public string ActionId { get; init; } = "";
}

public sealed record OptimizationPlan
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Has no initializer, so it stays default(DateTimeOffset) unless set.
    /// </summary>
    public DateTimeOffset ExpiresAt { get; init; }
    public IReadOnlyList<OptimizationAction> Actions { get; init; } = [];
    public IReadOnlyList<CleanupFilePreview> CleanupFiles { get; init; } = [];
    public IReadOnlyList<ManagedStartupEntry> StartupEntries { get; init; } = [];
    public IReadOnlyList<string> Notes { get; init; } = [];
    /// <summary>
    /// Recomputed on every read by summing the preview sizes; an empty list gives 0, and files of
    /// 100 and 250 bytes give 350.
    /// </summary>
    public long RecoverableBytes => CleanupFiles.Sum(x => x.Bytes);
}

public sealed record ActionProgress(int Completed, int Total, string Message);
