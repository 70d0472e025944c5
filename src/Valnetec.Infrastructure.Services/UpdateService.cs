/*
 * Checks for, downloads, verifies and launches updates published on the licensing server.
 * CheckAsync fetches a signed manifest, verifies and validates it, and remembers the accepted
 * envelope in checkedEnvelope. StageAsync accepts a manifest only if it matches that remembered
 * envelope. It then downloads the package under a temporary name, checks its size, SHA-256 hash
 * and ECDSA signature, moves it into place, and writes the envelope beside it as a sidecar.
 * InstallStagedAsync later re-reads that sidecar, repeats every check and starts msiexec for MSI
 * packages. StageAsync and InstallStagedAsync take the same single-slot semaphore; CheckAsync does
 * not.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valnetec.Core.Models;
using Valnetec.Core.Services;

namespace Valnetec.Infrastructure.Services;

public sealed class UpdateService(
    ILicensingService licensing,
    string? directory = null,
    HttpClient? client = null) : IUpdateService
{
    /// <summary>
    /// With no injected client, the default one does not follow redirects, so a 3xx reply reaches
    /// EnsureSuccessStatusCode as a non-2xx status and throws.
    /// </summary>
    private readonly HttpClient http = client ?? new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(5) };
    private readonly string staging = directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALNETEC", "updates");
    /// <summary>
    /// Capacity one, so only one StageAsync or InstallStagedAsync body runs at a time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Null until a CheckAsync call passes signature and manifest validation; StageAsync refuses to
    /// run while it is null.
    /// </summary>
    private SignedEnvelope? checkedEnvelope;

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        LicenseClientSettings s = await licensing.GetSettingsAsync(ct);
        // A missing server URL or public key is reported as a result with no manifest rather than
        // thrown.
        if (string.IsNullOrEmpty(s.ServerUrl) || string.IsNullOrEmpty(s.PublicKeyPem))
            return new(false, "Настройте сервер и открытый ключ в разделе лицензии.", null);
        using HttpResponseMessage response = await http.GetAsync(new Uri(LicensingService.ValidateServer(s.ServerUrl), "v1/updates/manifest"), HttpCompletionOption.ResponseHeadersRead, ct);
        // Only 404 means nothing is published; any other non-success status throws on the next
        // line.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new(false, "Новый выпуск пока не опубликован.", null);
        response.EnsureSuccessStatusCode();
        SignedEnvelope envelope = await LicensingService.ReadJsonBoundedAsync<SignedEnvelope>(response, ct);
        // The signature is checked before ValidateManifest reads any field, and the envelope is
        // stored only after both pass. A failed check therefore leaves the previously accepted
        // envelope in place.
        UpdateManifest m = SignedPayload.Verify<UpdateManifest>(envelope, s.PublicKeyPem);
        ValidateManifest(m, s);
        checkedEnvelope = envelope;
        // Parse cannot fail here because ValidateManifest already parsed both strings. Version
        // compares numerically, so 1.10.0 is newer than 1.2.0.
        bool available = Version.Parse(m.Version) > Version.Parse(s.ClientVersion);
        return new(available, available ? "Доступна версия " + m.Version + "." : "Установлена актуальная версия.", m);
    }

    /// <summary>
    /// Shared by CheckAsync, StageAsync and InstallStagedAsync, so every path applies the same
    /// manifest rules.
    /// </summary>
    public static void ValidateManifest(UpdateManifest m, LicenseClientSettings settings)
    {
        // Equal versions pass: a client at 2.1 with minimum 2.1 is accepted, while a client at 2.0
        // throws.
        if (!Version.TryParse(m.Version, out _) || !Version.TryParse(settings.ClientVersion, out Version? current) ||
            !Version.TryParse(m.MinimumClientVersion, out Version? minimum) || current < minimum)
            throw new InvalidDataException("Обновление несовместимо с текущей версией клиента.");
        if (m.MinimumWindowsBuild > Environment.OSVersion.Version.Build)
            throw new InvalidDataException("Обновление требует более новой сборки Windows.");
        // Size must lie between 1 byte and 1 GiB inclusive. Sha256 must be exactly 64 hex
        // characters, which is 32 bytes. The publish time may be at most ten minutes ahead of the
        // local clock.
        if (m.Size is < 1 or > 1024L * 1024 * 1024 || m.Sha256.Length != 64 || !m.Sha256.All(Uri.IsHexDigit) || m.PublishedUtc > DateTimeOffset.UtcNow.AddMinutes(10))
            throw new InvalidDataException("Параметры пакета недействительны.");
        if (m.Kind is not "installer" and not "rules") throw new InvalidDataException("Тип пакета не поддерживается.");
        // StageAsync later reads a rules file whole into a string, and this caps it at 16 MiB.
        if (m.Kind == "rules" && m.Size > 16L * 1024 * 1024) throw new InvalidDataException("Каталог правил слишком велик.");
        // The prefix already contains three slashes, so the package must be a single segment
        // directly under it. For example, v1/updates/packages/app.msi passes, but
        // v1/updates/packages/a/app.msi fails. Percent signs and backslashes are refused, so no
        // encoded or alternate separators get through.
        if (!m.PackagePath.StartsWith("v1/updates/packages/", StringComparison.Ordinal) || m.PackagePath.Contains("..", StringComparison.Ordinal) || m.PackagePath.Contains('%') || m.PackagePath.Contains('\\') || m.PackagePath.Count(static c => c == '/') != 3)
            throw new InvalidDataException("Недопустимый адрес пакета.");
        string extension = Path.GetExtension(m.PackagePath);
        // && binds tighter than ||, so this reads as an installer without .msi or .exe, or a rules
        // package without .json.
        if (m.Kind == "installer" && extension is not ".msi" and not ".exe" || m.Kind == "rules" && extension != ".json")
            throw new InvalidDataException("Недопустимое расширение пакета.");
    }

    public async Task<StagedUpdate> StageAsync(UpdateManifest manifest, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
        LicenseClientSettings settings = await licensing.GetSettingsAsync(ct);
        // Read once, so a check running meanwhile cannot swap the envelope written beside the package.
        if (checkedEnvelope is not { } envelope) throw new InvalidOperationException("Сначала проверьте подписанный манифест.");
        // The caller's manifest must equal the one re-verified from the stored envelope, so fields
        // altered after CheckAsync are refused.
        if (SignedPayload.Verify<UpdateManifest>(envelope, settings.PublicKeyPem) != manifest)
            throw new CryptographicException("Параметры пакета изменены после проверки подписи.");
        ValidateManifest(manifest, settings);
        // Unlike CheckAsync, which only reports availability, staging throws for the same or an
        // older version.
        if (Version.Parse(manifest.Version) <= Version.Parse(settings.ClientVersion)) throw new InvalidDataException("Откат версии приложения не разрешён.");
        Directory.CreateDirectory(staging);
        // Version 3.1.0 with package path v1/updates/packages/setup.msi yields VALNETEC-3.1.0.msi
        // in the staging directory.
        string target = Path.Combine(staging, "VALNETEC-" + manifest.Version + Path.GetExtension(manifest.PackagePath));
        // The GUID suffix makes the partial file unique, and FileMode.CreateNew below fails rather
        // than reuse an existing file.
        string temp = target + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            using HttpResponseMessage response = await http.GetAsync(new Uri(LicensingService.ValidateServer(settings.ServerUrl), manifest.PackagePath), HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            // A declared Content-Length is checked before any byte is written; if the header is
            // absent, only the counted total below decides.
            if (response.Content.Headers.ContentLength is { } length && length != manifest.Size)
                throw new InvalidDataException("Размер ответа отличается от подписанного размера.");
            await using (FileStream output = new(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
            {
                await using Stream input = await response.Content.ReadAsStreamAsync(ct);
                byte[] buffer = new byte[64 * 1024];
                long total = 0; int n;
                while ((n = await input.ReadAsync(buffer, ct)) > 0)
                {
                    total += n;
                    // The download stops as soon as the running total exceeds the signed size, so
                    // at most one buffer beyond it is ever read.
                    if (total > manifest.Size) throw new InvalidDataException("Размер пакета превышен.");
                    await output.WriteAsync(buffer.AsMemory(0, n), ct);
                }
                // A short body is rejected here because the loop only catches overruns.
                if (total != manifest.Size) throw new InvalidDataException("Пакет скачан не полностью.");
                await output.FlushAsync(ct);
            }
            // Verification runs on the partial file, so the target name only ever receives a
            // package that passed the hash and signature checks.
            await VerifyPackageAsync(temp, manifest, settings.PublicKeyPem, ct);
            if (manifest.Kind == "rules") ValidateRules(await File.ReadAllTextAsync(temp, ct));
            // Overwriting replaces an earlier staged copy of the same version.
            File.Move(temp, target, true);
            // The sidecar holds the envelope captured at the start of staging; InstallStagedAsync
            // trusts nothing from the caller without it.
            await File.WriteAllTextAsync(target + ".manifest.json", JsonSerializer.Serialize(envelope), ct);
            return new(manifest.Version, target, manifest.Kind, "Пакет скачан и проверен. Установка выполняется отдельно после проверки подписи издателя Windows.");
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Checks the length first, then hashes the file and compares the hash in constant time with
    /// the manifest's hex digest. Finally it verifies the base64 ECDSA signature over that digest,
    /// so the publisher must sign the SHA-256 hash itself. Malformed hex or base64 throws
    /// FormatException from Convert.
    /// </summary>
    public static async Task VerifyPackageAsync(string path, UpdateManifest m, string publicKeyPem, CancellationToken ct = default)
    {
        await using FileStream file = File.OpenRead(path);
        if (file.Length != m.Size) throw new CryptographicException("Размер пакета не совпадает.");
        byte[] hash = await SHA256.HashDataAsync(file, ct);
        if (!CryptographicOperations.FixedTimeEquals(hash, Convert.FromHexString(m.Sha256))) throw new CryptographicException("Хеш пакета не совпадает.");
        using ECDsa key = ECDsa.Create();
        key.ImportFromPem(publicKeyPem.AsSpan());
        if (!key.VerifyHash(hash, Convert.FromBase64String(m.PackageSignature))) throw new CryptographicException("Подпись пакета не совпадает.");
    }

    public async Task<UpdateInstallResult> InstallStagedAsync(StagedUpdate update, CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        // These handles are set to null once ownership passes to the background task, so the
        // finally block disposes them only on failure.
        FileStream? lockedFile = null;
        TelemetryDirectoryLease? lockedDirectory = null;
        try
        {
            LicenseClientSettings settings = await licensing.GetSettingsAsync(ct);
            string fullPath = Path.GetFullPath(update.PackagePath);
            // The trailing separator keeps a sibling such as updates2 from matching the prefix
            // updates.
            string root = Path.GetFullPath(staging).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // The second test requires the package to sit directly in the staging directory, not
            // in a subfolder.
            if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
                Path.GetDirectoryName(fullPath) != Path.GetFullPath(staging))
                throw new InvalidDataException("Установщик находится вне каталога проверенных обновлений.");
            lockedDirectory = new TelemetryDirectoryLease(staging, create: false);
            // Both the package and its sidecar are checked, walking up through every parent
            // directory.
            RejectReparsePoints(fullPath);
            string manifestPath = fullPath + ".manifest.json";
            RejectReparsePoints(manifestPath);
            // The size is checked before reading, so an oversized sidecar is never loaded into
            // memory.
            if (new FileInfo(manifestPath).Length > 128 * 1024)
                throw new InvalidDataException("Манифест слишком велик.");
            string manifestJson = await File.ReadAllTextAsync(manifestPath, ct);
            var envelope = JsonSerializer.Deserialize<SignedEnvelope>(manifestJson) ?? throw new InvalidDataException("Манифест отсутствует.");
            UpdateManifest m = SignedPayload.Verify<UpdateManifest>(envelope, settings.PublicKeyPem);
            ValidateManifest(m, settings);
            string expected = Path.Combine(staging, "VALNETEC-" + m.Version + Path.GetExtension(m.PackagePath));
            // Only MSI installers are launched, even though ValidateManifest also allows .exe. The
            // path must equal the name derived from the signed version, so a renamed file is
            // refused.
            if (fullPath != Path.GetFullPath(expected) || update.Version != m.Version ||
                update.Kind != "installer" || m.Kind != "installer" ||
                Path.GetExtension(fullPath) != ".msi")
                throw new InvalidDataException("Автоматическая установка поддерживает только проверенные MSI VALNETEC.");
            // Settings are re-read on every call, so downgrades are checked against the current
            // client version rather than the one seen at staging.
            if (Version.Parse(m.Version) <= Version.Parse(settings.ClientVersion))
                throw new InvalidDataException("Откат версии приложения не разрешён.");
            // This handle is opened before hashing and allows others only to read, so the verified
            // bytes cannot be rewritten before msiexec opens them.
            lockedFile = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            await VerifyPackageAsync(fullPath, m, settings.PublicKeyPem, ct);
            WindowsPublisherVerifier.Verify(fullPath, settings.InstallerPublisherThumbprint, false);
            // This is the last cancellation point; once the process starts, the install is no
            // longer cancelled.
            ct.ThrowIfCancellationRequested();
            // msiexec is resolved by full path in the System folder rather than through a PATH
            // search.
            string msiexec = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.System), "msiexec.exe");
            var props = new System.Diagnostics.ProcessStartInfo(msiexec)
            { UseShellExecute = false };
            // ArgumentList passes the package path as one argument, so spaces in it need no manual
            // quoting.
            props.ArgumentList.Add("/i");
            props.ArgumentList.Add(fullPath);
            System.Diagnostics.Process installer = System.Diagnostics.Process.Start(props)
                ?? throw new InvalidOperationException("Windows Installer не запустился.");
            FileStream handle = lockedFile;
            lockedFile = null;
            TelemetryDirectoryLease directoryLease = lockedDirectory;
            lockedDirectory = null;
            // Read before the task below can dispose the process.
            int installerId = installer.Id;
            // Not awaited: the file handle and directory lease stay held until msiexec exits, then
            // the task releases them and the process.
            _ = Task.Run(async () =>
            {
                try { await installer.WaitForExitAsync(); }
                finally
                {
                    handle.Dispose();
                    directoryLease.Dispose();
                    installer.Dispose();
                }
            });
            return new(true, "Открыт Windows Installer. Продолжите установку в его окне; необходимость перезагрузки покажет установщик.", installerId);
        }
        finally { lockedFile?.Dispose(); lockedDirectory?.Dispose(); gate.Release(); }
    }

    /// <summary>
    /// Walks from the file to its directory and then through each parent up to the root, throwing
    /// at the first symbolic link, junction or other reparse point.
    /// </summary>
    private static void RejectReparsePoints(string path)
    {
        FileSystemInfo? current = new FileInfo(path);
        while (current is not null)
        {
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Ссылки и перенаправления запрещены в каталоге обновлений.");
            current = current is FileInfo file ? file.Directory : ((DirectoryInfo)current).Parent;
        }
    }

    /// <summary>
    /// Requires a top-level object with exactly schemaVersion 1 and a rules array, and no other
    /// fields.
    /// </summary>
    private static void ValidateRules(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        // GetInt32 throws if schemaVersion is not a number that fits an int, so only the literal 1
        // passes.
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("schemaVersion", out JsonElement version) ||
            version.GetInt32() != 1 || !root.TryGetProperty("rules", out JsonElement rules) ||
            rules.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Пакет правил не соответствует схеме v1.");
        foreach (JsonProperty p in root.EnumerateObject())
            if (p.Name is not "schemaVersion" and not "rules")
                throw new InvalidDataException("Неизвестное поле пакета правил.");
        // At most 10000 rules are allowed.
        if (rules.GetArrayLength() > 10000)
            throw new InvalidDataException("В каталоге слишком много правил.");
        foreach (JsonElement r in rules.EnumerateArray())
        {
            if (r.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Неверное правило.");
            foreach (JsonProperty p in r.EnumerateObject())
                if (p.Name is not ("id" or "title" or "description" or "disabled"))
                    throw new InvalidDataException("Пакет содержит неподдерживаемое поле правила.");
            if (!r.TryGetProperty("id", out JsonElement id) || id.ValueKind != JsonValueKind.String)
                throw new InvalidDataException("У правила нет идентификатора.");
            // The identifier must have 1 to 128 characters, so an empty id is refused here too.
            if (id.GetString() is not { Length: > 0 and <= 128 })
                throw new InvalidDataException("Идентификатор правила слишком велик.");
            if (r.TryGetProperty("title", out JsonElement title) &&
                (title.ValueKind != JsonValueKind.String || title.GetString()?.Length > 1000))
                throw new InvalidDataException("Некорректный заголовок правила.");
            if (r.TryGetProperty("description", out JsonElement desc) &&
                (desc.ValueKind != JsonValueKind.String || desc.GetString()?.Length > 8000))
                throw new InvalidDataException("Некорректное описание правила.");
            // disabled is optional, but if present it must be a JSON boolean; a quoted "true" is
            // refused.
            if (r.TryGetProperty("disabled", out JsonElement d) && d.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                throw new InvalidDataException("Некорректный статус правила.");
        }
    }
}
