/*
 * Immutable records that describe a driver package before installation (its INF file, hash, target
 * device, signature and catalog details, and notes) and the outcome of a driver backup, with an
 * optional output directory and exit code.
 */
using System.Collections.Generic;

namespace Valnetec.Core.Models;

public sealed record DriverPackagePreview
{
    public string InfPath { get; init; } = "";
    public string InfSha256 { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string DeviceName { get; init; } = "";
    public bool IsInfSignatureValid { get; init; }
    public bool? IsCompatibleWithDevice { get; init; }
    public string CatalogFile { get; init; } = "";
    public string DigitalSigner { get; init; } = "";
    public string SignerVersion { get; init; } = "";
    public IReadOnlyList<string> Notes { get; init; } = [];
    /// <summary>
    /// This is a fixed value, so a preview never reports itself as installable, whatever its
    /// signature or compatibility fields say.
    /// </summary>
    public bool CanInstall => false;
}

public sealed record DriverBackupResult(bool Succeeded, string Detail, string? DirectoryPath = null, int? ExitCode = null);
