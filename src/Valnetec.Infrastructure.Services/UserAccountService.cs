/*
 * Signs a user in, registers them, and keeps their session in a local preference store, using the
 * remote server first and a locally hashed credential only when the server cannot be reached.
 * Login and registration post to the auth endpoints through RequestAuthenticationAsync, which may
 * retry a backup host. On success, the account and a PBKDF2 hash of the password are cached per
 * email, and the account is written as the current session. Later calls for Telegram linking,
 * trial activation and sessions read or rewrite that same session entry. Update checks share the
 * same HTTP client and server address but do not touch the session.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Valnetec.Core.Models;
using Valnetec.Core.Services;

namespace Valnetec.Infrastructure.Services;

/// <summary>
/// Авторизация по реальной электронной почте и паролю. Всегда предпочитает онлайн‑аутентификацию через ValnetecServer; локальная учётная запись
/// остаётся только резервным вариантом, когда сервис временно недоступен.
/// </summary>
public sealed class UserAccountService
{
    /// <summary>
    /// Holds the session, the per-email credential records, the profile name, the license key and
    /// the UI language, all as string preferences.
    /// </summary>
    private readonly ILocalStore _store;
    private readonly HttpClient _http;
    private readonly string? _serverBaseUrl;
    /// <summary>
    /// Lets only one registration run at a time on this instance. Without it, two concurrent
    /// registrations for the same email could both pass the existing-credential check.
    /// </summary>
    private readonly SemaphoreSlim _registrationGate = new(1, 1);

    /// <summary>
    /// A supplied client is used as given. Otherwise a new client with a 15 second timeout is
    /// created, and that timeout is what TryPostAuthAsync later treats as "server unreachable". A
    /// null base URL leaves the choice of server to ServerEndpointResolver.
    /// </summary>
    public UserAccountService(ILocalStore store, HttpClient? httpClient = null, string? serverBaseUrl = null)
    {
        _store = store;
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _serverBaseUrl = serverBaseUrl;
    }

    /// <summary>
    /// The preference key for the current session's account JSON. An empty or blank value means no
    /// one is signed in.
    /// </summary>
    private const string PreferenceKey = "auth.session.v1";
    private const string CredentialsPrefix = "auth.credentials.v2.";
    /// <summary>
    /// Used when writing new hashes. VerifyPassword accepts any stored count from 100,000 to
    /// 1,000,000.
    /// </summary>
    private const int PasswordIterations = 210_000;
    private const string InvalidCredentials = "Неверная почта или пароль.";

    /// <summary>
    /// The cached record per email. LocalOnly is true only for accounts created while the server
    /// was unreachable, and it makes LoginAsync skip the server entirely for that email.
    /// </summary>
    private sealed record LocalCredential(UserAccountDto Account, string PasswordHash, bool LocalOnly);

    public async Task<UserAccountDto?> GetCurrentAccountAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // LogoutAsync writes an empty string here, so a signed-out store yields null below.
        var json = await _store.GetPreferenceAsync(PreferenceKey, cancellationToken);
        if (string.IsNullOrWhiteSpace(json)) return null;

        try
        {
            var account = JsonSerializer.Deserialize<UserAccountDto>(json);
            // A stored account that is inactive or has a malformed email counts as no session. A
            // valid one gets any blank sync or referral code filled in.
            return account is not null && account.IsActive && IsValidEmail(account.Email)
                ? AddMissingProfileCodes(account)
                : null;
        }
        catch (JsonException) { return null; }
    }

    public async Task<AuthResponse> LoginAsync(string email, string password, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        email = NormalizeEmail(email);
        // Each input failure returns the same generic message as a wrong password, so the reply
        // does not say which part was rejected.
        if (!IsValidEmail(email) || string.IsNullOrEmpty(password) || password.Length > 256)
            return new AuthResponse(false, InvalidCredentials);

        var local = await ReadCredentialAsync(email, cancellationToken);
        // Offline-created accounts never exist on the server, so asking it would only produce a
        // rejection.
        if (local is not null && local.LocalOnly)
            return await LoginOfflineAsync(local, password, cancellationToken);

        var server = await RequestAuthenticationAsync(
            "login",
            new AuthLoginRequest(email, password, Environment.MachineName, Environment.UserName),
            cancellationToken);
        // Success requires the server to have been reached, report Success and include an account.
        // A success reply with no account falls through to the rejection below.
        if (server is { reachable: true, response: { Success: true, Account: { } remote } response })
        {
            // The returned account must be active and carry the same normalized email as the one
            // typed. Otherwise nothing is cached.
            if (!remote.IsActive || !string.Equals(NormalizeEmail(remote.Email), email, StringComparison.Ordinal))
                return new AuthResponse(false, InvalidCredentials);

            // Refreshes the cached hash with the password that just worked online, so a later
            // offline login accepts it.
            await SaveCredentialAsync(remote, password, localOnly: false, cancellationToken);
            await SaveSessionAsync(remote, cancellationToken);
            return response;
        }

        // A reachable server that refused (a non-success status, an unreadable body or Success
        // false) is final. The cached credential is not tried, so an old password cannot bypass a
        // server-side change.
        if (server is { reachable: true })
            return new AuthResponse(false, InvalidCredentials);

        // With no server and no cached credential for this email, no check is possible, so a
        // connection message is returned instead of the credentials message.
        if (local is null)
            return new AuthResponse(false, "Не удалось подключиться к серверу VALNETEC. Проверьте интернет-соединение или повторите попытку через минуту.");

        return await LoginOfflineAsync(local, password, cancellationToken);
    }

    public async Task<AuthResponse> RegisterAsync(
        string email, string password, string displayName,
        string? country = null,
        string? preferredLanguage = null, string? referralCode = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        email = NormalizeEmail(email);
        displayName = displayName?.Trim() ?? "";
        // A missing country becomes "RU". Otherwise the value is trimmed and upper-cased, e.g. "
        // us" becomes "US".
        country = string.IsNullOrWhiteSpace(country) ? "RU" : country.Trim().ToUpperInvariant();
        // The conditional applies to the whole || expression: "en" when the requested language is
        // "en" in any case or spacing, or when the country is US or GLOBAL, otherwise "ru". For
        // example, null with country "DE" gives "ru".
        preferredLanguage = preferredLanguage?.Trim().ToLowerInvariant() == "en"
            || country is "US" or "GLOBAL" ? "en" : "ru";

        if (!IsValidEmail(email))
            return new AuthResponse(false, "Укажите корректный адрес электронной почты.");
        if (string.IsNullOrWhiteSpace(password) || password.Length < 8 || password.Length > 256)
            return new AuthResponse(false, "Пароль должен содержать от 8 до 256 символов.");
        if (displayName.Length > 80)
            return new AuthResponse(false, "Имя должно содержать не более 80 символов.");
        if (string.IsNullOrWhiteSpace(displayName))
            displayName = email.Split('@')[0];

        // Waiting happens before the try, so Release in finally runs only after the gate was
        // actually taken. A cancelled wait throws without releasing.
        await _registrationGate.WaitAsync(cancellationToken);
        try
        {
            // Any cached credential for the email, online or offline, blocks registration here,
            // before the server is asked.
            if (await ReadCredentialAsync(email, cancellationToken) is not null)
                return new AuthResponse(false, "Аккаунт с такой почтой уже зарегистрирован. Войдите с вашим паролем.");

            var server = await RequestAuthenticationAsync(
                "register",
                new AuthRegisterRequest(email, password, displayName, Environment.MachineName, Environment.UserName,
                    Country: country, PreferredLanguage: preferredLanguage, ReferralCode: referralCode),
                cancellationToken);
            if (server is { reachable: true, response: { Success: true, Account: { } remote } response })
            {
                // An inactive account or an email mismatch is reported with the server's message
                // if it sent one.
                if (!remote.IsActive || !string.Equals(NormalizeEmail(remote.Email), email, StringComparison.Ordinal))
                    return new AuthResponse(false, server.response?.Message
                        ?? "Не удалось зарегистрироваться. Повторите попытку позже.");

                await SaveCredentialAsync(remote, password, localOnly: false, cancellationToken);
                await SaveSessionAsync(remote, cancellationToken);
                return response;
            }

            if (server is { reachable: true })
                return new AuthResponse(false, server.response?.Message
                    ?? "Не удалось зарегистрироваться. Повторите попытку позже.");

            // Fallback only when server is unavailable.
            var localAccount = AddMissingProfileCodes(new UserAccountDto
            {
                Id = Guid.NewGuid(),
                Email = email,
                DisplayName = displayName,
                Plan = "Free",
                CreatedAtUtc = DateTime.UtcNow,
                BoundDeviceId = Environment.MachineName,
                BoundDeviceName = Environment.UserName,
                Country = country,
                PreferredLanguage = preferredLanguage,
                ReferredByCode = referralCode
            });
            // Marked LocalOnly, so later logins for this email are checked only against this local
            // hash.
            await SaveCredentialAsync(localAccount, password, localOnly: true, cancellationToken);
            await SaveSessionAsync(localAccount, cancellationToken);
            return new AuthResponse(true,
                "Локальный аккаунт создан. Для входа используйте эту почту и пароль.",
                localAccount);
        }
        finally { _registrationGate.Release(); }
    }

    /// <summary>Покупка подписки отключена: в десктопном приложении нет встроенного платежного шлюза, поэтому каркас не выполняет фиктивные транзакции.</summary>
    public Task<PurchaseSubscriptionResponse> PurchaseSubscriptionAsync(
        string plan, string paymentMethod = "", CancellationToken cancellationToken = default)
    {
        // Only cancellation can make this throw. Every other call returns the same unsuccessful
        // response carrying the requested plan.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(new PurchaseSubscriptionResponse(
            false,
            "Подключение подписки выполняется в личном кабинете. Онлайн-оплата пока не подключена.",
            plan,
            null));
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // Only the session and display name are blanked. Credential records, the license key and
        // the language stay, so a later offline login still works.
        await _store.SetPreferenceAsync(PreferenceKey, "", cancellationToken);
        await _store.SetPreferenceAsync("profile.name", "", cancellationToken);
    }

    /// <summary>Проверяет, не отвязал ли пользователь Telegram со своего устройства в боте.</summary>
    public async Task<UserAccountDto> CheckTelegramSyncStatusAsync(UserAccountDto account, CancellationToken cancellationToken = default)
    {
        try
        {
            // AddMissingProfileCodes gives an account without a stored code the same default code
            // the server was shown.
            var syncCode = AddMissingProfileCodes(account).TelegramSyncCode;
            // The sync code and the email are both URL-escaped into the query string.
            var uri = ServerUri($"api/telegram/sync-status?syncCode={Uri.EscapeDataString(syncCode)}&email={Uri.EscapeDataString(account.Email)}");
            using var response = await _http.GetAsync(uri, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                var root = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
                // A confirmed link or an unlinked answer changes the session; an error or bad body
                // returns the account unchanged.
                if (root.TryGetProperty("isLinked", out var isLinkedEl) && isLinkedEl.GetBoolean())
                {
                    // A missing or non-numeric id, or a non-string name, is stored as null rather
                    // than failing the update.
                    long? tgId = root.TryGetProperty("telegramUserId", out var idEl) && idEl.ValueKind == JsonValueKind.Number ? idEl.GetInt64() : null;
                    string? tgName = root.TryGetProperty("telegramUsername", out var nameEl) && nameEl.ValueKind == JsonValueKind.String ? nameEl.GetString() : null;
                    var updated = account with { TelegramUserId = tgId, TelegramUsername = tgName };
                    await SaveSessionAsync(updated, cancellationToken);
                    return updated;
                }
                // The user unlinked Telegram in the bot, so the stale link is cleared locally too.
                if (isLinkedEl.ValueKind == JsonValueKind.False)
                {
                    var unlinked = account with { TelegramUserId = null, TelegramUsername = null };
                    await SaveSessionAsync(unlinked, cancellationToken);
                    return unlinked;
                }
            }
        }
        catch { }
        return account;
    }

    /// <summary>Безопасно удаляет привязку к мессенджеру на сервере и в локальной сессии.</summary>
    public async Task<UserAccountDto> UnlinkTelegramAsync(UserAccountDto account, CancellationToken cancellationToken = default)
    {
        try
        {
            // Without a stored Telegram id there is nothing to send, so only the local session is
            // cleared.
            if (account.TelegramUserId.HasValue)
            {
                await _http.PostAsJsonAsync(ServerUri("api/telegram/unlink"),
                    new TelegramUnlinkRequest(account.TelegramUserId.Value), cancellationToken);
            }
        }
        catch { }

        // The local link is cleared even when the server call failed or was skipped.
        var updated = account with { TelegramUserId = null, TelegramUsername = null };
        await SaveSessionAsync(updated, cancellationToken);
        return updated;
    }

    public async Task<PendingTelegramLinkDto?> CheckPendingTelegramLinkAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Returns null for a non-success status or any exception, so callers cannot tell "no
            // pending link" from a failure.
            var resp = await _http.GetAsync(ServerUri($"api/telegram/pending-link?deviceId={Uri.EscapeDataString(deviceId)}"), cancellationToken);
            if (resp.IsSuccessStatusCode)
                return await resp.Content.ReadFromJsonAsync<PendingTelegramLinkDto>(cancellationToken);
        }
        catch { }
        return null;
    }

    public async Task<TelegramLinkConfirmResponse> ConfirmTelegramLinkAsync(string deviceId, long telegramUserId, bool approve, CancellationToken cancellationToken = default)
    {
        try
        {
            var req = new TelegramLinkConfirmRequest(deviceId, telegramUserId, approve);
            var resp = await _http.PostAsJsonAsync(ServerUri("api/telegram/confirm-link"), req, cancellationToken);
            if (resp.IsSuccessStatusCode)
            {
                var outcome = await resp.Content.ReadFromJsonAsync<TelegramLinkConfirmResponse>(cancellationToken);
                // The session is replaced only when the server reports success and returns an
                // account. Otherwise the returned outcome is passed through unchanged.
                if (outcome is not null && outcome.Success && outcome.Account is not null)
                {
                    await SaveSessionAsync(outcome.Account, cancellationToken);
                }
                // A success status with a JSON null body yields this failure response instead of
                // null.
                return outcome ?? new TelegramLinkConfirmResponse(false, "Некорректный ответ сервера.");
            }
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, becomes a failed response carrying its
            // message, so nothing propagates to the caller.
            return new TelegramLinkConfirmResponse(false, "Ошибка связи с сервером: " + ex.Message);
        }
        // Reached only for a non-success HTTP status.
        return new TelegramLinkConfirmResponse(false, "Не удалось выполнить операцию подтверждения.");
    }

    public async Task<ActivateTrialResponse> ActivateTrialAsync(string email, string hardwareFingerprint, string? deviceId = null, string? deviceName = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var req = new ActivateTrialRequest(email, hardwareFingerprint, deviceId, deviceName);
            var resp = await _http.PostAsJsonAsync(ServerUri("api/license/activate-trial"), req, cancellationToken);
            if (resp.IsSuccessStatusCode)
            {
                var outcome = await resp.Content.ReadFromJsonAsync<ActivateTrialResponse>(cancellationToken);
                if (outcome is not null && outcome.Success)
                {
                    // The trial is written into the stored session only if one exists. With no
                    // session, the server's success is still returned, but nothing local changes.
                    var curr = await GetCurrentAccountAsync(cancellationToken);
                    if (curr is not null)
                    {
                        var updated = curr with 
                        { 
                            Plan = "TRIAL", 
                            SubscriptionExpiresUtc = outcome.ExpiresUtc,
                            HardwareFingerprint = hardwareFingerprint
                        };
                        await SaveSessionAsync(updated, cancellationToken);
                    }
                }
                return outcome ?? new ActivateTrialResponse(false, "Некорректный ответ сервера.");
            }
        }
        catch (Exception ex)
        {
            return new ActivateTrialResponse(false, "Ошибка связи: " + ex.Message);
        }
        return new ActivateTrialResponse(false, "Не удалось активировать пробный период.");
    }

    public async Task<UpdateCheckResponse?> CheckUpdateAsync(string currentVersion, CancellationToken cancellationToken = default)
    {
        try
        {
            // The version string is escaped into the query. Any failure or non-success status
            // gives null, just as the pending-link check does.
            var resp = await _http.GetAsync(ServerUri($"api/updates/check?version={Uri.EscapeDataString(currentVersion)}"), cancellationToken);
            if (resp.IsSuccessStatusCode)
                return await resp.Content.ReadFromJsonAsync<UpdateCheckResponse>(cancellationToken);
        }
        catch { }
        return null;
    }

    private async Task<AuthResponse> LoginOfflineAsync(LocalCredential credential, string password, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Inactive cached accounts are refused before the costly hash check runs.
        if (!credential.Account.IsActive || !VerifyPassword(password, credential.PasswordHash))
            return new AuthResponse(false, InvalidCredentials);

        // Rebinding to the current machine and OS user names means the session reflects where the
        // offline login happened.
        var account = AddMissingProfileCodes(credential.Account) with
        {
            BoundDeviceId = Environment.MachineName,
            BoundDeviceName = Environment.UserName
        };
        await SaveSessionAsync(account, cancellationToken);
        return new AuthResponse(
            true,
            "Выполнен вход в локальный профиль.",
            account);
    }

    private async Task<(bool reachable, AuthResponse? response)> RequestAuthenticationAsync<T>(
        string endpoint, T request, CancellationToken cancellationToken)
    {
        // The primary path is the configured base URL, or whatever ServerEndpointResolver picks
        // when none is set, plus api/auth/ and the endpoint name.
        var primaryUri = ServerUri($"api/auth/{endpoint}");
        var result = await TryPostAuthAsync(primaryUri, request, cancellationToken);
        if (result.reachable)
            return result;

        // The backup host is tried only when no base URL was configured and the resolved primary
        // host is the built-in default. An explicitly configured server never falls back.
        if (string.IsNullOrWhiteSpace(_serverBaseUrl) &&
            primaryUri.Host.Equals("valnetec.example", StringComparison.OrdinalIgnoreCase))
        {
            var fallbackUri = new Uri(new Uri("https://backup.valnetec.example".TrimEnd('/') + "/"), $"api/auth/{endpoint}");
            var fallback = await TryPostAuthAsync(fallbackUri, request, cancellationToken);
            if (fallback.reachable)
                return fallback;
        }

        // Both hosts were unreachable, so callers may fall back to the local credential.
        return (false, null);
    }

    private async Task<(bool reachable, AuthResponse? response)> TryPostAuthAsync<T>(
        Uri uri, T request, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(uri, request, cancellationToken);
            // Any HTTP status counts as reachable, so a 500 is treated as a refusal, not as an
            // outage.
            if (!response.IsSuccessStatusCode)
                return (true, null);

            try
            {
                return (true, await response.Content.ReadFromJsonAsync<AuthResponse>(cancellationToken));
            }
            catch (Exception ex) when (ex is JsonException or NotSupportedException)
            {
                // Некорректное тело сервера не является признаком недоступности.
                return (true, null);
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return (false, null);
        }
        catch (HttpRequestException)
        {
            return (false, null);
        }
    }

    private Uri ServerUri(string relativePathAndQuery) =>
        ServerEndpointResolver.CreateUri(relativePathAndQuery, _serverBaseUrl);

    private async Task<LocalCredential?> ReadCredentialAsync(string email, CancellationToken cancellationToken)
    {
        var json = await _store.GetPreferenceAsync(CredentialKey(email), cancellationToken);
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var credential = JsonSerializer.Deserialize<LocalCredential>(json);
            // A record is discarded if it lacks an account or hash, or if its stored email does
            // not normalize to the requested one. This guards against a record written under the
            // wrong key.
            return credential?.Account is not null
                && !string.IsNullOrWhiteSpace(credential.PasswordHash)
                && string.Equals(NormalizeEmail(credential.Account.Email), email, StringComparison.Ordinal)
                    ? credential
                    : null;
        }
        catch (JsonException) { return null; }
    }

    private Task SaveCredentialAsync(
        UserAccountDto account, string password, bool localOnly, CancellationToken cancellationToken)
    {
        // Each save hashes with a fresh random salt, so saving the same password twice stores
        // different strings.
        var credential = new LocalCredential(AddMissingProfileCodes(account), HashPassword(password), localOnly);
        return _store.SetPreferenceAsync(
            CredentialKey(NormalizeEmail(account.Email)), JsonSerializer.Serialize(credential), cancellationToken);
    }

    private async Task SaveSessionAsync(UserAccountDto account, CancellationToken cancellationToken)
    {
        await _store.SetPreferenceAsync(
            PreferenceKey, JsonSerializer.Serialize(AddMissingProfileCodes(account)), cancellationToken);
        await _store.SetPreferenceAsync("profile.name", account.DisplayName, cancellationToken);
        // An account without a license key leaves any previously stored key in place, instead of
        // erasing it.
        if (!string.IsNullOrWhiteSpace(account.LicenseKey))
            await _store.SetPreferenceAsync("license.key.v1", account.LicenseKey!, cancellationToken);
        // The rule here differs from RegisterAsync: only PreferredLanguage "en" or Country "US"
        // selects English, so a GLOBAL account that stored "en" still gets "en", but one stored as
        // "ru" gets "ru".
        var lang = account.PreferredLanguage == "en" || account.Country == "US" ? "en" : "ru";
        LocalizationService.Instance.SetLanguage(lang);
        await _store.SetPreferenceAsync("ui.language", lang, cancellationToken);
    }

    /// <summary>
    /// Blank codes are derived from the Guid without hyphens. "FQ-LINK-" is 8 characters, so [..16]
    /// keeps 8 hex digits, and "REF-" keeps 6. For example, an id starting 3f2a9c1b gives
    /// "FQ-LINK-3F2A9C1B" and "REF-3F2A9C". The same id always yields the same codes.
    /// </summary>
    private static UserAccountDto AddMissingProfileCodes(UserAccountDto account) => account with
    {
        TelegramSyncCode = string.IsNullOrWhiteSpace(account.TelegramSyncCode)
            ? $"FQ-LINK-{account.Id:N}"[..16].ToUpperInvariant()
            : account.TelegramSyncCode,
        ReferralCode = string.IsNullOrWhiteSpace(account.ReferralCode)
            ? $"REF-{account.Id:N}"[..10].ToUpperInvariant()
            : account.ReferralCode
    };

    private static string NormalizeEmail(string? email) => email?.Trim().ToLowerInvariant() ?? "";

    private static bool IsValidEmail(string? email) =>
        !string.IsNullOrWhiteSpace(email)
        && email.Length <= 254
        && System.Net.Mail.MailAddress.TryCreate(email, out var address)
        && string.Equals(address.Address, email, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keys use the upper-case hex SHA-256 of the already normalized email, 64 characters after the
    /// prefix, so the store key does not show the address.
    /// </summary>
    private static string CredentialKey(string email) =>
        CredentialsPrefix + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email)));

    private static string HashPassword(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var digest = Rfc2898DeriveBytes.Pbkdf2(
            password, salt, PasswordIterations, HashAlgorithmName.SHA256, 32);
        // Produces four '$'-separated fields: the scheme, the iteration count, a 24-character
        // base64 salt and a 44-character base64 digest. VerifyPassword parses exactly this layout.
        return $"pbkdf2-sha256${PasswordIterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(digest)}";
    }

    private static bool VerifyPassword(string password, string encoded)
    {
        // The length cap and the iteration range bound how much work a stored value can force
        // before any hashing.
        if (encoded.Length > 512) return false;
        var parts = encoded.Split('$');
        if (parts.Length != 4 || parts[0] != "pbkdf2-sha256" || !int.TryParse(parts[1], out var iterations)
            || iterations is < 100_000 or > 1_000_000)
            return false;

        try
        {
            var salt = Convert.FromBase64String(parts[2]);
            var expected = Convert.FromBase64String(parts[3]);
            // 16 and 32 bytes match what HashPassword writes. Anything else is refused rather than
            // compared.
            if (salt.Length != 16 || expected.Length != 32) return false;
            var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);
            // The comparison takes the same time however many leading bytes match.
            return CryptographicOperations.FixedTimeEquals(actual, expected);
        }
        catch (FormatException) { return false; }
    }
}
