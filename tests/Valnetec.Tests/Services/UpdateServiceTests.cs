using System.Security.Cryptography;
using System.Text.Json;
using Valnetec.Core.Models;
using Valnetec.Infrastructure.Services;

namespace Valnetec.Tests.Services;

/// <summary>
/// UpdateService against the stand-in's signed manifest for a rules package. The licence settings
/// (server and its public key) are seeded straight into the store: SaveSettingsAsync reads the
/// device identity from the Windows registry and cannot save here.
/// </summary>
public sealed class UpdateServiceTests : IDisposable
{
    private const string RulesJson = """{"schemaVersion":1,"rules":[{"id":"GPU-TEMP-001","title":"Перегрев видеокарты","disabled":false}]}""";
    private readonly string folder = Directory.CreateTempSubdirectory("valnetec-update-").FullName;
    private readonly HttpClient http = new();

    public void Dispose()
    {
        http.Dispose();
        Directory.Delete(folder, recursive: true);
    }

    private string Staging => Path.Combine(folder, "updates");

    private async Task<StandInServerHost> StartPublishingAsync()
    {
        string package = Path.Combine(folder, "rules-2.5.0.json");
        await File.WriteAllTextAsync(package, RulesJson);
        return await StandInServerHost.StartAsync("--package", package, "--package-version", "2.5.0");
    }

    private async Task<UpdateService> NewServiceAsync(Uri server, string publicKeyPem)
    {
        var store = new SqliteLocalStore(Path.Combine(folder, "store.db"));
        await store.InitializeAsync();
        await store.SetPreferenceAsync("license.settings.v1",
            JsonSerializer.Serialize(new LicenseClientSettings(server.ToString(), publicKeyPem, "2.4.0", "")));
        return new UpdateService(new LicensingService(store, Path.Combine(folder, "license")), Staging, http);
    }

    [Fact]
    public async Task CheckThenStageDownloadsAndVerifiesRulesPackage()
    {
        await using var server = await StartPublishingAsync();
        var updates = await NewServiceAsync(server.BaseAddress, server.Publisher.PublicKeyPem);

        var check = await updates.CheckAsync();
        Assert.True(check.Available, check.Message);
        Assert.Equal("Доступна версия 2.5.0.", check.Message);
        Assert.Equal("rules", check.Manifest!.Kind);

        var staged = await updates.StageAsync(check.Manifest);

        Assert.Equal(Path.Combine(Staging, "VALNETEC-2.5.0.json"), staged.PackagePath);
        Assert.Equal(RulesJson, await File.ReadAllTextAsync(staged.PackagePath));
        // The signed envelope is kept beside the package for the install step to re-verify.
        var envelope = JsonSerializer.Deserialize<SignedEnvelope>(await File.ReadAllTextAsync(staged.PackagePath + ".manifest.json"));
        Assert.Equal(check.Manifest, SignedPayload.Verify<UpdateManifest>(envelope!, server.Publisher.PublicKeyPem));
        Assert.Equal(2, Directory.GetFiles(Staging).Length);
    }

    [Fact]
    public async Task UncheckedAlteredOrForeignManifestIsRefused()
    {
        await using var server = await StartPublishingAsync();
        var updates = await NewServiceAsync(server.BaseAddress, server.Publisher.PublicKeyPem);
        // Even the genuine signed manifest is not staged before this instance checked it.
        var signed = SignedPayload.Verify<UpdateManifest>(server.Publisher.Manifest!, server.Publisher.PublicKeyPem);
        await Assert.ThrowsAsync<InvalidOperationException>(() => updates.StageAsync(signed));

        var manifest = (await updates.CheckAsync()).Manifest!;
        // Any field changed after the check breaks equality with the signed payload.
        await Assert.ThrowsAsync<CryptographicException>(() => updates.StageAsync(manifest with { Size = manifest.Size + 1 }));
        Assert.False(Directory.Exists(Staging) && Directory.EnumerateFileSystemEntries(Staging).Any());

        // A client configured with another key refuses the server's manifest at the check.
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var misconfigured = await NewServiceAsync(server.BaseAddress, otherKey.ExportSubjectPublicKeyInfoPem());
        await Assert.ThrowsAsync<CryptographicException>(() => misconfigured.CheckAsync());

        // A server that publishes nothing answers 404: no update, no error.
        await using var empty = await StandInServerHost.StartAsync();
        var nothing = await (await NewServiceAsync(empty.BaseAddress, empty.Publisher.PublicKeyPem)).CheckAsync();
        Assert.False(nothing.Available);
        Assert.Equal("Новый выпуск пока не опубликован.", nothing.Message);
    }

    [Fact]
    public async Task InstallingStagedRulesPackageIsRefused()
    {
        await using var server = await StartPublishingAsync();
        var updates = await NewServiceAsync(server.BaseAddress, server.Publisher.PublicKeyPem);
        var staged = await updates.StageAsync((await updates.CheckAsync()).Manifest!);

        // The staged manifest re-verifies, then the rules kind stops it: only MSI installers run.
        var refused = await Assert.ThrowsAsync<InvalidDataException>(() => updates.InstallStagedAsync(staged));
        Assert.Equal("Автоматическая установка поддерживает только проверенные MSI VALNETEC.", refused.Message);
        // A package outside the staging directory is refused before anything is read.
        await Assert.ThrowsAsync<InvalidDataException>(() => updates.InstallStagedAsync(
            staged with { PackagePath = Path.Combine(folder, "rules-2.5.0.json") }));
        // The directory lease is released: the staging folder holds only the package and manifest.
        Assert.Equal(2, Directory.GetFiles(Staging).Length);
    }
}
