namespace Valnetec.Core.Models;

/// <summary>
/// Licence server, its ECDSA P-256 public key (PEM), this client's version and the thumbprint of
/// the certificate installers must be signed with. Empty strings mean not configured.
/// </summary>
public sealed record LicenseClientSettings(
    string ServerUrl,
    string PublicKeyPem,
    string ClientVersion,
    string InstallerPublisherThumbprint);
