// Stand-in for the VALNETEC update publisher: signs the manifest of one package named at start
// with an ECDSA P-256 key made in memory. The key is for updates only; it never signs licences.
using System.Security.Cryptography;
using System.Text.Json;
using Valnetec.Core.Models;

namespace ValnetecServer;

public sealed class UpdatePublisher : IDisposable
{
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <param name="packageFile">The file to publish, or null to publish nothing (the manifest
    /// route then answers 404).</param>
    public UpdatePublisher(string? packageFile, string version)
    {
        Version = version;
        if (string.IsNullOrWhiteSpace(packageFile))
            return;

        PackageBytes = File.ReadAllBytes(packageFile);
        PackageName = Path.GetFileName(packageFile);
        PackagePath = "v1/updates/packages/" + PackageName;
        byte[] hash = SHA256.HashData(PackageBytes);
        // The client checks the package signature with VerifyHash over this same SHA-256 digest.
        var manifest = new UpdateManifest(
            Version: version,
            MinimumClientVersion: "1.0.0",
            // On Linux OSVersion reports the kernel build, so a manifest for a run here asks for 0.
            MinimumWindowsBuild: 0,
            PackagePath: PackagePath,
            Sha256: Convert.ToHexStringLower(hash),
            Size: PackageBytes.Length,
            PackageSignature: Convert.ToBase64String(key.SignHash(hash)),
            Kind: Path.GetExtension(PackageName).Equals(".json", StringComparison.OrdinalIgnoreCase) ? "rules" : "installer",
            PublishedUtc: DateTimeOffset.UtcNow);
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        Manifest = new SignedEnvelope(
            Convert.ToBase64String(payload),
            Convert.ToBase64String(key.SignData(payload, HashAlgorithmName.SHA256)));
    }

    public string PublicKeyPem => key.ExportSubjectPublicKeyInfoPem();
    public string Version { get; }
    public string? PackageName { get; }
    public string? PackagePath { get; }
    public byte[]? PackageBytes { get; }
    public SignedEnvelope? Manifest { get; }

    public void Dispose() => key.Dispose();
}
