/*
 * Immutable records that only carry data: an update manifest and the results of checking, staging
 * and installing an update, plus a network optimization plan and its outcome.
 */
namespace Valnetec.Core.Models;

/// <summary>
/// The package's Sha256, Size and PackageSignature sit beside its PackagePath, but nothing here
/// checks them against each other.
/// </summary>
public sealed record UpdateManifest(
    string Version,
    string MinimumClientVersion,
    int MinimumWindowsBuild,
    string PackagePath,
    string Sha256,
    long Size,
    string PackageSignature,
    string Kind,
    DateTimeOffset PublishedUtc);

/// <summary>
/// Manifest is optional and stays null when the caller omits it.
/// </summary>
public sealed record UpdateCheckResult(
    bool Available,
    string Message,
    UpdateManifest? Manifest = null);

public sealed record StagedUpdate(
    string Version,
    string PackagePath,
    string Kind,
    string Message);

/// <summary>
/// ProcessId stays null unless the creator passes one.
/// </summary>
public sealed record UpdateInstallResult(
    bool Started,
    string Message,
    int? ProcessId = null);

public sealed record NetworkOptimizationPlan
{
    public NetworkOptimizationType Type { get; init; }
    public string Title { get; init; } = "";
    public string ShortDescription { get; init; } = "";
    /// <summary>
    /// Both lists default to empty arrays, so readers can enumerate them without a null check.
    /// </summary>
    public IReadOnlyList<string> WhatWillBeDone { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> ExpectedResults { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Defaults to true unless an initializer sets false.
    /// </summary>
    public bool RequiresAdmin { get; init; } = true;
    public string RecommendedBadge { get; init; } = "Рекомендуется для онлайн-игр";
}

public sealed record NetworkOptimizationResult
{
    public bool Succeeded { get; init; }
    public string Title { get; init; } = "";
    public string SummaryMessage { get; init; } = "";
    public IReadOnlyList<string> ExecutionLog { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Stamped from the local clock (Now, not UtcNow) when the record is constructed without an
    /// explicit value.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.Now;
}
