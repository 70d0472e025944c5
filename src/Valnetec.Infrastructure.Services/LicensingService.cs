/*
 * Keeps a server-signed licence token for this device and turns it into a LicenseStatus. Settings
 * (server URL, ECDSA P-256 public key, client version) live in the preference store. The token,
 * device id, last observed time and any pending activation request live in a user-scoped encrypted
 * file, which ReadCacheAsync and SaveCacheAsync read and replace whole. SaveSettingsAsync,
 * GetStatusAsync, ActivateAsync and DeactivateAsync each hold one semaphore while they read the
 * cache, call the server, check the token with Verify and write the cache back. Time is taken as
 * the later of the wall clock and a tick-count clock anchored at the last server time, and
 * Evaluate maps claims plus that time to a state.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valnetec.Core.Models;
using Valnetec.Core.Services;
using Microsoft.Win32;

namespace Valnetec.Infrastructure.Services;

public sealed class LicensingService : ILicensingService
{
    /// <summary>
    /// Every Protect and Unprotect call passes this value, so changing it leaves existing
    /// state.dpapi and device.dpapi files failing to decrypt with a CryptographicException.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("VALNETEC.LicenseState.v1");
    private ILocalStore os;
    private readonly string storageDirectory;
    private readonly HttpClient http;
    /// <summary>
    /// The count is 1 and the semaphore is not reentrant. A method holding it may only call helpers
    /// that do not wait on it, such as GetSettingsAsync, ReadCacheAsync and SaveCacheAsync.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// This field and monotonicUtc form one anchor: the tick count and the UTC time at the last
    /// server response. They are always reset together.
    /// </summary>
    private long observedTick = Environment.TickCount64;
    private DateTimeOffset monotonicUtc = DateTimeOffset.UtcNow;
    /// <summary>
    /// Filled on the first ReadCacheAsync and then reused for the life of this instance.
    /// </summary>
    private string? currentDeviceId;

    public LicensingService(ILocalStore store, string? directory = null, HttpClient? client = null)
    {
        os = store;
        storageDirectory = directory
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALNETEC", "license");
        // The default client does not follow redirects and gives up after 15 seconds.
        http = client ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>
    /// When nothing is stored, or the stored JSON deserialises to null, the result has an empty URL
    /// and key and version "2.4.0". The empty key makes GetStatusAsync report Unavailable and
    /// ActivateAsync throw.
    /// </summary>
    public async Task<LicenseClientSettings> GetSettingsAsync(CancellationToken ct = default)
    {
        var text = await os.GetPreferenceAsync("license.settings.v1", ct);
        return text is null
            ? new LicenseClientSettings("", "", "2.4.0", "")
            : JsonSerializer.Deserialize<LicenseClientSettings>(text) ?? new LicenseClientSettings("", "", "2.4.0", "");
    }

    public async Task SaveSettingsAsync(LicenseClientSettings settings, CancellationToken ct = default)
    {
        // Checks run only when a server URL is given, so settings with an empty URL are stored
        // unchecked. ImportFromPem throws on malformed PEM before the PRIVATE and 256-bit size
        // checks run.
        if (settings.ServerUrl.Length > 0)
        {
            ValidateServer(settings.ServerUrl);
            using var key = ECDsa.Create();
            key.ImportFromPem(settings.PublicKeyPem);
            if (settings.PublicKeyPem.Contains("PRIVATE", StringComparison.Ordinal) || key.KeySize != 256)
                throw new ArgumentException("Настройте только открытый ключ ECDSA P-256.");
            if (!Version.TryParse(settings.ClientVersion, out _))
                throw new ArgumentException("Неверная версия клиента.");
        }

        await gate.WaitAsync(ct);
        try
        {
            // A change of server or key drops the token, because the old token would fail Verify
            // against a new key. The device id and any pending request fields are kept.
            var previous = await GetSettingsAsync(ct);
            if (previous.ServerUrl != settings.ServerUrl || previous.PublicKeyPem != settings.PublicKeyPem)
            {
                var cache = await ReadCacheAsync(ct);
                await SaveCacheAsync(cache with { Token = null }, ct);
            }
            await os.SetPreferenceAsync(
                "license.settings.v1", JsonSerializer.Serialize(settings), ct);
        }
        finally
        {
            gate.Release();
        }
    }

    public static Uri ValidateServer(string value)
    {
        if (!Uri.TryCreate(value.TrimEnd('/') + "/", UriKind.Absolute, out var uri) ||
            uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0 ||
            uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback))
            throw new ArgumentException(
                "Сервер должен использовать HTTPS. HTTP разрешён только на локальном компьютере.");
        return uri;
    }

    public async Task<LicenseStatus> GetStatusAsync(
        bool refresh = false, CancellationToken ct = default)
    {
        var settings = await GetSettingsAsync(ct);
        if (string.IsNullOrEmpty(settings.PublicKeyPem))
            return new LicenseStatus(LicenseState.Unavailable, "", null, null, Array.Empty<string>(),
                "Сначала настройте сервер и его открытый ключ.");

        await gate.WaitAsync(ct);
        try
        {
            // Taken before any network call. If there is no refresh, this is the time the cached
            // claims are judged against.
            var observed = EffectiveUtc();
            var cache = await ReadCacheAsync(ct);
            // A null token short-circuits the check, so Verify is not reached without a token.
            var shouldRefresh = refresh || cache.Token is null ||
                observed >= Verify(cache, settings).RefreshAfterUtc;
            // With an empty server URL the network step is skipped and only the cached token is
            // judged.
            if (shouldRefresh && !string.IsNullOrEmpty(settings.ServerUrl))
            {
                try
                {
                    var baseUri = ValidateServer(settings.ServerUrl);
                    using var req = new HttpRequestMessage(HttpMethod.Post,
                        new Uri(baseUri, "v1/licenses/refresh"));
                    req.Headers.Authorization = new AuthenticationHeaderValue(
                        "Bearer", SignedPayload.ToBearer(cache.Token!));
                    req.Content = JsonContent.Create(new LicenseRefreshRequest(
                        cache.DeviceId, Environment.MachineName, settings.ClientVersion));
                    // Headers are read first, and the body is then read through
                    // ReadJsonBoundedAsync with its size cap.
                    using var response = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
                    if (response.IsSuccessStatusCode)
                    {
                        var fresh = await ReadJsonBoundedAsync<LicenseTokenResponse>(response, ct);
                        var candidate = cache with { Token = fresh.Token };
                        var claims = Verify(candidate, settings);
                        // A server time more than five minutes before the token's IssuedUtc is
                        // rejected. With IssuedUtc 12:00, a ServerUtc of 11:54 throws and 11:56
                        // passes. This exception, like a failing Verify, is caught by the empty
                        // catch below, so the cached token is used instead.
                        if (fresh.ServerUtc < claims.IssuedUtc.AddMinutes(-5))
                            throw new CryptographicException("Неверное время сервера.");
                        // After a good refresh, the server time becomes both the reported time and
                        // the new anchor for EffectiveUtc.
                        observed = fresh.ServerUtc;
                        await SaveCacheAsync(candidate with { LastObservedUtc = observed, RequestOperation = null, RequestId = null, RequestFingerprint = null }, ct);
                        monotonicUtc = observed;
                        observedTick = Environment.TickCount64;
                        return Evaluate(claims, observed);
                    }
                    // For 401 and for status codes 402 to 599, the cached claims' plan and dates
                    // are kept. The state is forced to Revoked, and the message comes from the
                    // server's response.
                    if ((int)response.StatusCode is 401 or >= 402 and <= 429 or >= 402 and <= 599)
                        return Evaluate(Verify(cache, settings), observed) with
                        {
                            State = LicenseState.Revoked,
                            Message = await ResponseMessage(response, ct)
                        };
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                catch { }
            }

            // The time never goes back past the stored LastObservedUtc, which also holds across
            // restarts. If the stored value is 10:00 and the clock reads 09:00, 10:00 is used.
            // Otherwise the later time is persisted.
            var cachedClaims = Verify(cache, settings);
            if (observed < cache.LastObservedUtc)
                observed = cache.LastObservedUtc;
            else
                await SaveCacheAsync(cache with { LastObservedUtc = observed }, ct);
            return Evaluate(cachedClaims, observed);
        }
        catch (CryptographicException)
        {
            // Verify failures and cache decryption failures end here.
            return new LicenseStatus(LicenseState.Untrusted, "", null, null, Array.Empty<string>(),
                "Подпись лицензии не прошла проверку.");
        }
        catch
        {
            return new LicenseStatus(LicenseState.Error, "", null, null, Array.Empty<string>(),
                "Не удалось проверить лицензию.");
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Expiry is checked before the offline limit, and the offline limit before the refresh time.
    /// With ExpiresUtc the 30th, OfflineUntilUtc the 10th and RefreshAfterUtc the 5th: the 3rd
    /// gives Active, the 7th Grace, the 11th Error and the 31st Expired. Only Active and Grace
    /// carry the features.
    /// </summary>
    public static LicenseStatus Evaluate(LicenseClaims claims, DateTimeOffset now)
    {
        if (now >= claims.ExpiresUtc)
            return new LicenseStatus(LicenseState.Expired, claims.Plan, claims.ExpiresUtc,
                claims.OfflineUntilUtc, Array.Empty<string>(), "Оплаченный период истёк.");
        if (now >= claims.OfflineUntilUtc)
            return new LicenseStatus(LicenseState.Error, claims.Plan, claims.ExpiresUtc,
                claims.OfflineUntilUtc, Array.Empty<string>(),
                "Офлайн-период истёк. Подключитесь к серверу.");
        // Between the refresh time and the offline limit the licence still works but reports
        // Grace.
        bool refreshRequired = now >= claims.RefreshAfterUtc;
        return new LicenseStatus(refreshRequired ? LicenseState.Grace : LicenseState.Active,
            claims.Plan, claims.ExpiresUtc, claims.OfflineUntilUtc, claims.Features,
            refreshRequired ? "Офлайн-режим: лицензия действует до следующей обязательной проверки." : "Лицензия активна.");
    }

    /// <summary>
    /// Passes the token and the configured public key to SignedPayload.Verify, then applies
    /// consistency rules. The claims must name this device. The offline limit may not exceed expiry
    /// or IssuedUtc plus 7 days. The refresh time may not precede issue, and the configured client
    /// version must be at least the minimum. Any failure throws CryptographicException. The caller
    /// must supply a non-null Token.
    /// </summary>
    private LicenseClaims Verify(Cache cache, LicenseClientSettings settings)
    {
        var claims = SignedPayload.Verify<LicenseClaims>(cache.Token!, settings.PublicKeyPem);
        if (claims.DeviceId != cache.DeviceId ||
            claims.OfflineUntilUtc > claims.ExpiresUtc ||
            claims.OfflineUntilUtc > claims.IssuedUtc.AddDays(7) ||
            claims.RefreshAfterUtc < claims.IssuedUtc ||
            !Version.TryParse(claims.MinimumClientVersion, out var minimum) ||
            !Version.TryParse(settings.ClientVersion, out var current) || current < minimum)
            throw new CryptographicException("Недействительные параметры лицензии.");
        return claims;
    }

    /// <summary>
    /// Unlike GetStatusAsync, failures here propagate to the caller.
    /// </summary>
    public async Task<LicenseStatus> ActivateAsync(string code, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            var settings = await GetSettingsAsync(ct);
            if (string.IsNullOrEmpty(settings.PublicKeyPem))
                throw new InvalidOperationException("Сначала настройте сервер и его открытый ключ.");
            var cache = await ReadCacheAsync(ct);
            // The code is trimmed and upper-cased before hashing, so " abc-1" and "ABC-1" give the
            // same fingerprint.
            var codeHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                code.Trim().ToUpperInvariant())));
            // A retry with the same code after a failed or interrupted activation reuses the
            // stored request id. A different code, or a different pending operation, gets a new
            // id.
            var requestId = cache.RequestOperation == "activate" && cache.RequestFingerprint == codeHash
                ? cache.RequestId ?? Guid.NewGuid() : Guid.NewGuid();
            cache = cache with
            {
                RequestOperation = "activate",
                RequestId = requestId,
                RequestFingerprint = codeHash
            };
            // Persisted before the request is sent, so the id survives a crash or network failure
            // and the next attempt resends it.
            await SaveCacheAsync(cache, ct);
            var baseUri = ValidateServer(settings.ServerUrl);
            using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUri, "v1/licenses/activate"));
            // The server receives the trimmed code in its original letter case, not the
            // upper-cased form used for the fingerprint.
            req.Content = JsonContent.Create(new ActivateLicenseRequest(
                code.Trim(), cache.DeviceId, Environment.MachineName, settings.ClientVersion, requestId));
            using var response = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(await ResponseMessage(response, ct));
            var body = await ReadJsonBoundedAsync<LicenseTokenResponse>(response, ct);
            var claims = Verify(cache with { Token = body.Token }, settings);
            if (body.ServerUtc < claims.IssuedUtc.AddMinutes(-5))
                throw new CryptographicException("Неверное время сервера.");
            // The pending-request fields are cleared only after the token has passed Verify and
            // the server-time check.
            await SaveCacheAsync(cache with
            {
                Token = body.Token, LastObservedUtc = body.ServerUtc, RequestOperation = null,
                RequestId = null, RequestFingerprint = null
            }, ct);
            monotonicUtc = body.ServerUtc;
            observedTick = Environment.TickCount64;
            return Evaluate(claims, body.ServerUtc);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Does nothing when there is no token. A rejected request throws and leaves the token in
    /// place. On success the token, RequestOperation and RequestId are cleared.
    /// </summary>
    public async Task DeactivateAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            var settings = await GetSettingsAsync(ct);
            var cache = await ReadCacheAsync(ct);
            if (cache.Token is null) return;
            var baseUri = ValidateServer(settings.ServerUrl);
            using var req = new HttpRequestMessage(HttpMethod.Post,
                new Uri(baseUri, "v1/licenses/deactivate"));
            req.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer", SignedPayload.ToBearer(cache.Token));
            req.Content = JsonContent.Create(new LicenseDeviceRequest(
                cache.DeviceId, Guid.NewGuid()));
            using var response = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(await ResponseMessage(response, ct));
            await SaveCacheAsync(cache with { Token = null, RequestOperation = null, RequestId = null }, ct);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// The tick-count clock advances from the last server time. If the anchor was 12:00 and 90 s of
    /// ticks have passed, the monotonic value is 12:01:30. A wall clock set back to 11:00 therefore
    /// still yields 12:01:30, and a wall clock ahead of it wins. Math.Max keeps a negative
    /// difference from moving the time backward.
    /// </summary>
    private DateTimeOffset EffectiveUtc()
    {
        long elapsedMilliseconds = Environment.TickCount64 - observedTick;
        var monotonic = monotonicUtc.AddMilliseconds(Math.Max(0, elapsedMilliseconds));
        var wall = DateTimeOffset.UtcNow;
        return wall > monotonic ? wall : monotonic;
    }

    private async Task<Cache> ReadCacheAsync(CancellationToken ct)
    {
        var path = Path.Combine(storageDirectory, "state.dpapi");
        // Computes the device identity once, which may create device.dpapi as a side effect.
        var device = currentDeviceId ??= await ReadDeviceIdentityAsync(ct);
        if (!File.Exists(path))
            return new Cache(null, device, DateTimeOffset.UtcNow);
        var cache = JsonSerializer.Deserialize<Cache>(ProtectedData.Unprotect(
            await File.ReadAllBytesAsync(path, ct), Entropy, DataProtectionScope.CurrentUser)) ??
            throw new CryptographicException("Пустое хранилище.");
        // A cache saved under a different device id is discarded, token included. This also
        // happens after ReadDeviceIdentityAsync produces a new id.
        return cache.DeviceId == device
            ? cache
            : new Cache(null, device, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The payload is written to a uniquely named temporary file and then moved over the target, so
    /// the target holds either the old or the new content. The finally block removes the temporary
    /// file if the move did not happen.
    /// </summary>
    private async Task SaveCacheAsync(Cache cache, CancellationToken ct)
    {
        Directory.CreateDirectory(storageDirectory);
        var target = Path.Combine(storageDirectory, "state.dpapi");
        var payload = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(cache), Entropy, DataProtectionScope.CurrentUser);
        var temporary = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, payload, ct);
            File.Move(temporary, target, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Prefers the "title" property of a JSON error body, then falls back to the numeric status.
    /// Only JsonException is absorbed, so the oversize error from ReadJsonBoundedAsync still
    /// propagates.
    /// </summary>
    private static async Task<string> ResponseMessage(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var problem = await ReadJsonBoundedAsync<JsonElement>(response, ct);
            if (problem.TryGetProperty("title", out var title)) return title.GetString() ?? "Сервер отклонил запрос.";
        }
        catch (JsonException) { }
        return $"Сервер отклонил запрос: {(int)response.StatusCode}.";
    }

    /// <summary>
    /// The 128 KiB limit (131072 bytes) is checked against the declared Content-Length and again
    /// while streaming, because the header can be missing. Sixteen full 8192-byte reads reach
    /// exactly 131072 and pass, and one more byte throws. Web defaults match property names
    /// case-insensitively, and a null result becomes a JsonException.
    /// </summary>
    public static async Task<T> ReadJsonBoundedAsync<T>(HttpResponseMessage response, CancellationToken ct = default)
    {
        if (response.Content.Headers.ContentLength > 128 * 1024)
            throw new InvalidDataException("Ответ сервера слишком велик.");
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        var buffer = new byte[8192];
        int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            if (output.Length + read > 128 * 1024) throw new InvalidDataException("Ответ сервера слишком велик.");
            output.Write(buffer, 0, read);
        }
        return JsonSerializer.Deserialize<T>(output.ToArray(), new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new JsonException("Пустой ответ сервера.");
    }

    /// <summary>
    /// Collects a machine id and a firmware UUID on the thread pool. Each is optional and is hashed
    /// with Hash.
    /// </summary>
    private async Task<string> ReadDeviceIdentityAsync(CancellationToken ct)
    {
        var components = await Task.Run(() =>
        {
            string machine = "";
            string firmware = "";
            try
            {
                // Opens the 64-bit registry view so the same key is read whatever the process
                // bitness.
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                machine = key?.GetValue("MachineGuid")?.ToString()?.Trim().ToUpperInvariant() ?? "";
            }
            catch (Exception exception) when
                (exception is System.Security.SecurityException or
                 UnauthorizedAccessException or IOException) { }
            try
            {
                var scope = new System.Management.ManagementScope(@"\\.\root\cimv2");
                var query = new System.Management.ObjectQuery("SELECT UUID FROM Win32_ComputerSystemProduct");
                // Caps the WMI query at three seconds.
                var options = new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(3) };
                using var searcher = new System.Management.ManagementObjectSearcher(scope, query, options);
                using var results = searcher.Get();
                foreach (System.Management.ManagementObject item in results)
                {
                    using var _ = item;
                    firmware = item["UUID"]?.ToString()?.Trim().ToUpperInvariant() ?? "";
                    break;
                }
                // These two UUID values are treated as absent.
                if (firmware is "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF" or "00000000-0000-0000-0000-000000000000")
                    firmware = "";
            }
            catch (Exception exception) when (exception is System.Management.ManagementException or
                                              System.Runtime.InteropServices.COMException or
                                              UnauthorizedAccessException) { }
            return (machineHash: Hash(machine), firmwareHash: Hash(firmware));
        }, ct);
        var identityPath = Path.Combine(storageDirectory, "device.dpapi");
        if (File.Exists(identityPath))
        {
            var stored = JsonSerializer.Deserialize<DeviceIdentity>(ProtectedData.Unprotect(
                await File.ReadAllBytesAsync(identityPath, ct), Entropy, DataProtectionScope.CurrentUser)) ??
                throw new CryptographicException("Идентификатор устройства повреждён.");
            // The stored id is kept when either non-empty hash still matches, so a change to one
            // component alone keeps the same id. It is also kept when neither component could be
            // read.
            if ((components.machineHash.Length > 0 && components.machineHash == stored.MachineHash) ||
                (components.firmwareHash.Length > 0 && components.firmwareHash == stored.FirmwareHash) ||
                (components.machineHash.Length == 0 && components.firmwareHash.Length == 0))
                return stored.DeviceId;
        }
        var seed = "VALNETEC.Device.v1|" + components.machineHash + "|" + components.firmwareHash;
        // With both components absent, random bytes make the new id unique to this device.
        if (components.machineHash.Length == 0 && components.firmwareHash.Length == 0)
            seed += Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // A new id differs from the one inside any existing state.dpapi, so ReadCacheAsync will
        // discard that cache and its token.
        var deviceId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed))).ToLowerInvariant();
        var value = new DeviceIdentity(deviceId, components.machineHash, components.firmwareHash);
        Directory.CreateDirectory(storageDirectory);
        // Written by the same temporary-file-then-move pattern as SaveCacheAsync.
        var temporary = identityPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(value), Entropy, DataProtectionScope.CurrentUser), ct);
            File.Move(temporary, identityPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        return value.DeviceId;
    }

    /// <summary>
    /// The fixed prefix keeps these hashes distinct from the raw SHA-256 of the value. An empty
    /// input stays empty, so the "absent" checks in ReadDeviceIdentityAsync still work.
    /// </summary>
    private static string Hash(string value) =>
        value.Length == 0 ? "" : Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes("VALNETEC.component.v1|" + value)));

    /// <summary>
    /// The three Request fields describe a pending activation: the operation name, the idempotency
    /// id and the SHA-256 fingerprint of the normalised code.
    /// </summary>
    private sealed record Cache(
        SignedEnvelope? Token, string DeviceId, DateTimeOffset LastObservedUtc,
        string? RequestOperation = null, Guid? RequestId = null, string? RequestFingerprint = null);
    /// <summary>
    /// The hashes are stored so that a later run can recognise the same hardware when only one
    /// component has changed.
    /// </summary>
    private sealed record DeviceIdentity(string DeviceId, string MachineHash, string FirmwareHash);
}
