/*
 * Immutable result records for a driver update scan: a per-device assessment with installed
 * version, recommended branch, status badge and download link, and a summary with the scan time,
 * all assessments and the Windows Update trigger state. Every string defaults to empty.
 */
using System;
using System.Collections.Generic;
using System.Management;
using Valnetec.Core.Services;

namespace Valnetec.Infrastructure.Services;

public sealed record DriverUpdateAssessment
{
    public string DeviceCategory { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public string InstalledVersion { get; init; } = "";
    public string RecommendedBranch { get; init; } = "";
    public bool IsUpdateRecommended { get; init; }
    public string StatusBadge { get; init; } = "";
    public string Vendor { get; init; } = "";
    public string DownloadUrl { get; init; } = "";
    public string DownloadTitle { get; init; } = "";
    public string Description { get; init; } = "";
}

public sealed record DriverScanSummary
{
    /// <summary>
    /// Defaults to the time the record is created, and Assessments defaults to an empty array
    /// instead of null.
    /// </summary>
    public DateTimeOffset ScannedAt { get; init; } = DateTimeOffset.Now;
    public IReadOnlyList<DriverUpdateAssessment> Assessments { get; init; } = Array.Empty<DriverUpdateAssessment>();
    public bool WindowsUpdateTriggered { get; init; }
    public string WindowsUpdateStatus { get; init; } = "";
}
