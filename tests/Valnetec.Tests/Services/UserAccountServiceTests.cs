using System.Net.Http.Json;
using Valnetec.Core.Models;
using Valnetec.Infrastructure.Services;

namespace Valnetec.Tests.Services;

/// <summary>
/// UserAccountService with a SqliteLocalStore against the stand-in server (accounts in its memory)
/// or against a closed loopback port standing for a server that is down.
/// </summary>
public sealed class UserAccountServiceTests : IDisposable
{
    private const string Password = "Пароль-надёжный-1";
    private readonly string folder = Directory.CreateTempSubdirectory("valnetec-account-").FullName;
    private readonly HttpClient http = new();

    public void Dispose()
    {
        http.Dispose();
        Directory.Delete(folder, recursive: true);
    }

    private async Task<SqliteLocalStore> NewStoreAsync(string name = "store.db")
    {
        var store = new SqliteLocalStore(Path.Combine(folder, name));
        await store.InitializeAsync();
        return store;
    }

    private static string NewEmail() => $"user-{Guid.NewGuid():N}@mail.test";

    [Fact]
    public async Task RegisterLoginAndLogoutAgainstTheServer()
    {
        await using var server = await StandInServerHost.StartAsync();
        var store = await NewStoreAsync();
        var accounts = new UserAccountService(store, http, server.BaseAddress.ToString());
        string email = NewEmail();

        var registered = await accounts.RegisterAsync("  " + email.ToUpperInvariant() + " ", Password, "Игрок");
        Assert.True(registered.Success, registered.Message);
        Assert.Equal("Аккаунт создан.", registered.Message);
        var session = await accounts.GetCurrentAccountAsync();
        Assert.NotNull(session);
        Assert.Equal(email, session.Email);
        Assert.Equal(registered.Account!.Id, session.Id);
        Assert.Equal("Игрок", await store.GetPreferenceAsync("profile.name"));
        Assert.StartsWith("FQ-LINK-", session.TelegramSyncCode);

        // A second registration of the same email stops at the stored credential.
        var again = await accounts.RegisterAsync(email, Password, "Игрок");
        Assert.False(again.Success);

        await accounts.LogoutAsync();
        Assert.Null(await accounts.GetCurrentAccountAsync());

        // A fresh device (empty store) must go to the server: a wrong password is refused there
        // and leaves no session; the right one signs in and saves the session.
        var otherDevice = new UserAccountService(await NewStoreAsync("other.db"), http, server.BaseAddress.ToString());
        var wrong = await otherDevice.LoginAsync(email, Password + "x");
        Assert.False(wrong.Success);
        Assert.Equal("Неверная почта или пароль.", wrong.Message);
        Assert.Null(await otherDevice.GetCurrentAccountAsync());

        var login = await otherDevice.LoginAsync(email, Password);
        Assert.True(login.Success, login.Message);
        Assert.Equal("Вход выполнен.", login.Message);
        Assert.Equal(registered.Account.Id, (await otherDevice.GetCurrentAccountAsync())?.Id);

        // The first device logs in again with its stored (online) credential through the server.
        Assert.True((await accounts.LoginAsync(email, Password)).Success);
    }

    [Fact]
    public async Task ServerDownRegistersLocalAccountThatLogsInOffline()
    {
        var store = await NewStoreAsync();
        var accounts = new UserAccountService(store, http, StandInServerHost.ClosedAddress().ToString());
        string email = NewEmail();

        // With no server and no stored credential a login cannot succeed.
        var unknown = await accounts.LoginAsync(email, Password);
        Assert.False(unknown.Success);
        Assert.StartsWith("Не удалось подключиться к серверу", unknown.Message);

        var registered = await accounts.RegisterAsync(email, Password, "");
        Assert.True(registered.Success);
        Assert.StartsWith("Локальный аккаунт создан", registered.Message);
        Assert.Equal(email.Split('@')[0], registered.Account!.DisplayName);
        Assert.NotNull(await accounts.GetCurrentAccountAsync());

        await accounts.LogoutAsync();
        Assert.False((await accounts.LoginAsync(email, "другой-пароль")).Success);
        Assert.Null(await accounts.GetCurrentAccountAsync());

        var offline = await accounts.LoginAsync(email, Password);
        Assert.True(offline.Success);
        Assert.Equal("Выполнен вход в локальный профиль.", offline.Message);
        Assert.Equal(registered.Account.Id, (await accounts.GetCurrentAccountAsync())?.Id);
    }

    [Fact]
    public async Task TelegramPendingLinkIsConfirmedSyncedAndUnlinked()
    {
        await using var server = await StandInServerHost.StartAsync();
        var accounts = new UserAccountService(await NewStoreAsync(), http, server.BaseAddress.ToString());
        var account = (await accounts.RegisterAsync(NewEmail(), Password, "Игрок")).Account!;
        const long telegramUser = 700_100_200;

        // No request yet; then the bot reports that a Telegram user sent this account's sync code.
        Assert.Null(await accounts.CheckPendingTelegramLinkAsync(Environment.MachineName));
        var started = await http.PostAsJsonAsync(new Uri(server.BaseAddress, "api/telegram/initiate-link"),
            new TelegramLinkInitiateRequest(telegramUser, account.TelegramSyncCode, "player_tg"));
        started.EnsureSuccessStatusCode();

        var pending = await accounts.CheckPendingTelegramLinkAsync(Environment.MachineName);
        Assert.NotNull(pending);
        Assert.Equal(telegramUser, pending.TelegramUserId);
        Assert.Equal(account.TelegramSyncCode, pending.SyncCode);

        // Confirming for another Telegram user finds no request; the right one links the account.
        Assert.False((await accounts.ConfirmTelegramLinkAsync(Environment.MachineName, 1, approve: true)).Success);
        var confirmed = await accounts.ConfirmTelegramLinkAsync(Environment.MachineName, telegramUser, approve: true);
        Assert.True(confirmed.Success, confirmed.Message);
        Assert.Equal(telegramUser, (await accounts.GetCurrentAccountAsync())?.TelegramUserId);
        Assert.Null(await accounts.CheckPendingTelegramLinkAsync(Environment.MachineName));

        // Sync status reads the link back onto an account that lacks it, even one with no stored
        // code: the query then uses the code the account was given.
        var synced = await accounts.CheckTelegramSyncStatusAsync(account with { TelegramSyncCode = "" });
        Assert.Equal(telegramUser, synced.TelegramUserId);
        Assert.Equal("player_tg", synced.TelegramUsername);

        var unlinked = await accounts.UnlinkTelegramAsync(synced);
        Assert.Null(unlinked.TelegramUserId);
        Assert.Null((await accounts.GetCurrentAccountAsync())?.TelegramUserId);
        // The server dropped its link too, so a sync clears a stale copy that still holds it.
        Assert.Null((await accounts.CheckTelegramSyncStatusAsync(synced)).TelegramUserId);
        Assert.Null((await accounts.GetCurrentAccountAsync())?.TelegramUserId);
    }

    [Fact]
    public async Task TrialIsRefusedAndUpdateCheckReportsNoRelease()
    {
        await using var server = await StandInServerHost.StartAsync();
        var accounts = new UserAccountService(await NewStoreAsync(), http, server.BaseAddress.ToString());
        string email = NewEmail();
        await accounts.RegisterAsync(email, Password, "Игрок");

        var trial = await accounts.ActivateTrialAsync(email, "fingerprint-1", Environment.MachineName, "ПК");
        Assert.False(trial.Success);
        Assert.Equal("Пробный период не предоставляется.", trial.Message);
        var session = await accounts.GetCurrentAccountAsync();
        Assert.False(session!.IsTrial);
        Assert.Equal(SubscriptionPlans.Free, session.Plan);

        var update = await accounts.CheckUpdateAsync("2.4.0");
        Assert.NotNull(update);
        Assert.False(update.UpdateAvailable);
        Assert.Equal("2.4.0", update.LatestVersion);
    }
}
