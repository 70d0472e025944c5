// Stand-in for the VALNETEC account store: accounts and pending Telegram links kept in memory for
// the life of the process. Passwords are kept only as salted PBKDF2 hashes.
using System.Security.Cryptography;
using Valnetec.Core.Models;

namespace ValnetecServer;

public sealed class AccountDirectory
{
    private sealed record Entry(UserAccountDto Account, byte[] Salt, byte[] Hash);

    private readonly object sync = new();
    private readonly Dictionary<string, Entry> accounts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PendingTelegramLinkDto> pendingLinks = new(StringComparer.Ordinal);

    public static string NormalizeEmail(string? email) => email?.Trim().ToLowerInvariant() ?? "";

    /// <summary>Null when the email is already taken.</summary>
    public UserAccountDto? Register(AuthRegisterRequest request)
    {
        string email = NormalizeEmail(request.Email);
        var id = Guid.NewGuid();
        var account = new UserAccountDto
        {
            Id = id,
            Email = email,
            DisplayName = string.IsNullOrWhiteSpace(request.DisplayName) ? email.Split('@')[0] : request.DisplayName.Trim(),
            Plan = SubscriptionPlans.Free,
            BoundDeviceId = request.DeviceId ?? "",
            BoundDeviceName = request.DeviceName ?? "",
            Country = string.IsNullOrWhiteSpace(request.Country) ? "RU" : request.Country,
            PreferredLanguage = request.PreferredLanguage == "en" ? "en" : "ru",
            // The same codes the client derives from the id, so the code it shows is the one the
            // bot is sent.
            TelegramSyncCode = $"FQ-LINK-{id:N}"[..16].ToUpperInvariant(),
            ReferralCode = $"REF-{id:N}"[..10].ToUpperInvariant(),
            ReferredByCode = request.ReferralCode ?? ""
        };
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        lock (sync)
        {
            if (accounts.ContainsKey(email))
                return null;
            accounts[email] = new Entry(account, salt, Hash(request.Password, salt));
            return account;
        }
    }

    /// <summary>Null unless the email exists and the password matches its hash.</summary>
    public UserAccountDto? Login(AuthLoginRequest request)
    {
        Entry? entry;
        lock (sync)
            accounts.TryGetValue(NormalizeEmail(request.Email), out entry);
        if (entry is null || !CryptographicOperations.FixedTimeEquals(Hash(request.Password, entry.Salt), entry.Hash))
            return null;

        lock (sync)
        {
            var account = accounts[entry.Account.Email].Account with
            {
                BoundDeviceId = request.DeviceId ?? entry.Account.BoundDeviceId,
                BoundDeviceName = request.DeviceName ?? entry.Account.BoundDeviceName
            };
            accounts[account.Email] = accounts[account.Email] with { Account = account };
            return account;
        }
    }

    public UserAccountDto? FindBySyncCode(string syncCode, string? email = null)
    {
        lock (sync)
            return accounts.Values.Select(e => e.Account).FirstOrDefault(a =>
                string.Equals(a.TelegramSyncCode, syncCode?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                (email is null || a.Email == NormalizeEmail(email)));
    }

    /// <summary>
    /// The bot's side: a user sent the sync code, so a link waits for the bound device to approve
    /// it for ten minutes.
    /// </summary>
    public PendingTelegramLinkDto? StartLink(TelegramLinkInitiateRequest request)
    {
        var account = FindBySyncCode(request.SyncCode);
        if (account is null || account.BoundDeviceId.Length == 0)
            return null;
        var now = DateTime.UtcNow;
        var pending = new PendingTelegramLinkDto(account.TelegramSyncCode, request.TelegramUserId,
            request.TelegramUsername, account.BoundDeviceId, account.BoundDeviceName, now, now.AddMinutes(10));
        lock (sync)
            pendingLinks[account.BoundDeviceId] = pending;
        return pending;
    }

    public PendingTelegramLinkDto? PendingFor(string deviceId)
    {
        lock (sync)
            return pendingLinks.TryGetValue(deviceId, out var pending) && pending.ExpiresAtUtc > DateTime.UtcNow
                ? pending
                : null;
    }

    /// <summary>
    /// Approving writes the Telegram user onto the account; rejecting only drops the request.
    /// Null when no live request matches the device and Telegram user.
    /// </summary>
    public (bool found, UserAccountDto? account) Confirm(TelegramLinkConfirmRequest request)
    {
        lock (sync)
        {
            var pending = PendingFor(request.DeviceId);
            if (pending is null || pending.TelegramUserId != request.TelegramUserId)
                return (false, null);
            pendingLinks.Remove(request.DeviceId);
            if (!request.Approve)
                return (true, null);
            var entry = accounts.Values.FirstOrDefault(e => e.Account.TelegramSyncCode == pending.SyncCode);
            if (entry is null)
                return (false, null);
            var account = entry.Account with
            {
                TelegramUserId = pending.TelegramUserId,
                TelegramUsername = pending.TelegramUsername ?? ""
            };
            accounts[account.Email] = entry with { Account = account };
            return (true, account);
        }
    }

    /// <summary>Clears the link on every account bound to this Telegram user; false when none was.</summary>
    public bool Unlink(long telegramUserId)
    {
        lock (sync)
        {
            var linked = accounts.Values.Where(e => e.Account.TelegramUserId == telegramUserId).ToList();
            foreach (var entry in linked)
                accounts[entry.Account.Email] = entry with
                {
                    Account = entry.Account with { TelegramUserId = null, TelegramUsername = "" }
                };
            return linked.Count > 0;
        }
    }

    private static byte[] Hash(string? password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, 100_000, HashAlgorithmName.SHA256, 32);
}
