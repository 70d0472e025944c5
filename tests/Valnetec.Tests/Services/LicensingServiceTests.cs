using System.Security.Cryptography;
using Valnetec.Core.Models;
using Valnetec.Infrastructure.Services;

namespace Valnetec.Tests.Services;

/// <summary>
/// The licence client's settings and "not configured" status. Activation, refresh and deactivation
/// read the device identity from the registry and WMI and keep state with DPAPI (Windows only); the
/// stand-in's licence routes refuse every request in any case.
/// </summary>
public sealed class LicensingServiceTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("valnetec-licence-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    private async Task<LicensingService> NewServiceAsync()
    {
        var store = new SqliteLocalStore(Path.Combine(folder, "store.db"));
        await store.InitializeAsync();
        return new LicensingService(store, Path.Combine(folder, "license"));
    }

    [Fact]
    public async Task UnconfiguredClientReportsNotConfigured()
    {
        var licensing = await NewServiceAsync();

        var status = await licensing.GetStatusAsync(refresh: true);
        Assert.Equal(LicenseState.Unavailable, status.State);
        Assert.Equal("", status.Plan);
        Assert.Null(status.ExpiresUtc);
        Assert.Empty(status.Features);
        Assert.Equal("Сначала настройте сервер и его открытый ключ.", status.Message);
    }

    [Fact]
    public async Task SaveSettingsRefusesUnsafeServerPrivateKeyAndBadVersion()
    {
        var licensing = await NewServiceAsync();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string publicKey = key.ExportSubjectPublicKeyInfoPem();

        // Plain HTTP only to loopback. Nothing is contacted.
        await Assert.ThrowsAsync<ArgumentException>(() => licensing.SaveSettingsAsync(
            new LicenseClientSettings("http://192.0.2.10/", publicKey, "2.4.0", "")));
        Assert.Equal(new Uri("http://127.0.0.1:8080/api/"), LicensingService.ValidateServer("http://127.0.0.1:8080/api"));

        // The private half of a key must never be configured, even for the right curve.
        var privateKey = await Assert.ThrowsAsync<ArgumentException>(() => licensing.SaveSettingsAsync(
            new LicenseClientSettings("https://127.0.0.1/", key.ExportPkcs8PrivateKeyPem(), "2.4.0", "")));
        Assert.Equal("Настройте только открытый ключ ECDSA P-256.", privateKey.Message);

        var version = await Assert.ThrowsAsync<ArgumentException>(() => licensing.SaveSettingsAsync(
            new LicenseClientSettings("https://127.0.0.1/", publicKey, "2.x", "")));
        Assert.Equal("Неверная версия клиента.", version.Message);

        Assert.Equal(new LicenseClientSettings("", "", "2.4.0", ""), await licensing.GetSettingsAsync());
    }
}
