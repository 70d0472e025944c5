// Stand-in for the VALNETEC server: one ASP.NET Core app with the routes the client libraries
// call. Licence routes always refuse (the stand-in holds no licence key and never signs licence
// claims); the trial route never grants a trial; update routes publish one package signed with a
// key made at start; speed routes serve and swallow bytes for the speed test.
using Valnetec.Core.Models;

namespace ValnetecServer;

public static class StandInServer
{
    /// <summary>
    /// Builds the app from command-line arguments: --urls, --package FILE, --package-version V
    /// (default 2.5.0). Tests call this in-process; Program.cs runs it.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton(new UpdatePublisher(
            builder.Configuration["package"], builder.Configuration["package-version"] ?? "2.5.0"));
        builder.Services.AddSingleton<AccountDirectory>();
        var app = builder.Build();

        MapLicences(app);
        MapUpdates(app);
        MapAccounts(app);
        MapSpeedTest(app);
        return app;
    }

    private static void MapLicences(WebApplication app)
    {
        // Every licence request is refused whatever it carries: no grant, no token, no signature.
        app.MapPost("v1/licenses/activate", () => Results.Problem(
            title: "Активация отклонена: этот сервер не выдаёт лицензии.", statusCode: StatusCodes.Status403Forbidden));
        app.MapPost("v1/licenses/refresh", () => Results.Problem(
            title: "Лицензия не подтверждена сервером.", statusCode: StatusCodes.Status401Unauthorized));
        app.MapPost("v1/licenses/deactivate", () => Results.Problem(
            title: "Лицензия не найдена на сервере.", statusCode: StatusCodes.Status401Unauthorized));
    }

    private static void MapUpdates(WebApplication app)
    {
        app.MapGet("v1/updates/manifest", (UpdatePublisher publisher) =>
            publisher.Manifest is { } manifest ? Results.Ok(manifest) : Results.NotFound());

        app.MapGet("v1/updates/packages/{file}", (string file, UpdatePublisher publisher) =>
            publisher.PackageBytes is { } bytes && file == publisher.PackageName
                ? Results.Bytes(bytes, "application/octet-stream")
                : Results.NotFound());

        app.MapGet("api/updates/check", (string? version, HttpRequest request, UpdatePublisher publisher) =>
        {
            string current = version ?? "";
            bool published = publisher.PackagePath is not null;
            bool available = published && Version.TryParse(current, out var installed) &&
                Version.TryParse(publisher.Version, out var latest) && latest > installed;
            return Results.Ok(new UpdateCheckResponse(
                current,
                published ? publisher.Version : current,
                available,
                published ? $"{request.Scheme}://{request.Host}/{publisher.PackagePath}" : ""));
        });
    }

    private static void MapAccounts(WebApplication app)
    {
        app.MapPost("api/auth/register", (AuthRegisterRequest request, AccountDirectory directory) =>
        {
            if (!System.Net.Mail.MailAddress.TryCreate(AccountDirectory.NormalizeEmail(request.Email), out _))
                return Results.BadRequest(new AuthResponse(false, "Укажите корректный адрес электронной почты."));
            if (request.Password is not { Length: >= 8 and <= 256 })
                return Results.BadRequest(new AuthResponse(false, "Пароль должен содержать от 8 до 256 символов."));
            return directory.Register(request) is { } account
                ? Results.Ok(new AuthResponse(true, "Аккаунт создан.", account))
                : Results.Conflict(new AuthResponse(false, "Аккаунт с такой почтой уже зарегистрирован."));
        });

        app.MapPost("api/auth/login", (AuthLoginRequest request, AccountDirectory directory) =>
            directory.Login(request) is { } account
                ? Results.Ok(new AuthResponse(true, "Вход выполнен.", account))
                : Results.Json(new AuthResponse(false, "Неверная почта или пароль."), statusCode: StatusCodes.Status401Unauthorized));

        // The trial check stays in force: this server grants no trial to anyone.
        app.MapPost("api/license/activate-trial", (ActivateTrialRequest _) =>
            Results.Ok(new ActivateTrialResponse(false, "Пробный период не предоставляется.")));

        app.MapGet("api/telegram/sync-status", (string syncCode, string email, AccountDirectory directory) =>
            directory.FindBySyncCode(syncCode, email) is { } account
                ? Results.Ok(new
                {
                    isLinked = account.TelegramUserId.HasValue,
                    telegramUserId = account.TelegramUserId,
                    telegramUsername = account.TelegramUserId.HasValue ? account.TelegramUsername : null
                })
                : Results.NotFound());

        // Called by the Telegram bot when a user sends the sync code shown in the app.
        app.MapPost("api/telegram/initiate-link", (TelegramLinkInitiateRequest request, AccountDirectory directory) =>
            directory.StartLink(request) is { } pending
                ? Results.Ok(new TelegramLinkInitiateResponse(true, "Подтвердите привязку в приложении VALNETEC.",
                    pending.DeviceId, pending.DeviceName))
                : Results.NotFound(new TelegramLinkInitiateResponse(false, "Код синхронизации не найден.")));

        app.MapGet("api/telegram/pending-link", (string deviceId, AccountDirectory directory) =>
            directory.PendingFor(deviceId) is { } pending ? Results.Ok(pending) : Results.NotFound());

        app.MapPost("api/telegram/confirm-link", (TelegramLinkConfirmRequest request, AccountDirectory directory) =>
        {
            var (found, account) = directory.Confirm(request);
            if (!found)
                return Results.NotFound(new TelegramLinkConfirmResponse(false, "Запрос на привязку не найден или истёк."));
            return Results.Ok(account is null
                ? new TelegramLinkConfirmResponse(true, "Привязка Telegram отклонена.")
                : new TelegramLinkConfirmResponse(true, "Telegram привязан.", account));
        });

        app.MapPost("api/telegram/unlink", (TelegramUnlinkRequest request, AccountDirectory directory) =>
            directory.Unlink(request.TelegramUserId) ? Results.Ok(new { success = true }) : Results.NotFound());
    }

    private static void MapSpeedTest(WebApplication app)
    {
        // Streams exactly N zero bytes in 64 KiB chunks, stopping early if the client hangs up.
        app.MapGet("__down", async (long? bytes, HttpResponse response, CancellationToken ct) =>
        {
            if (bytes is not >= 0)
            {
                response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }
            response.ContentType = "application/octet-stream";
            response.ContentLength = bytes;
            var chunk = new byte[64 * 1024];
            for (long left = bytes.Value; left > 0; left -= chunk.Length)
                await response.Body.WriteAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, left)), ct);
        });

        // Reads the whole body and reports how many bytes arrived.
        app.MapPost("__up", async (HttpRequest request, CancellationToken ct) =>
        {
            var buffer = new byte[64 * 1024];
            long total = 0;
            int read;
            while ((read = await request.Body.ReadAsync(buffer, ct)) > 0)
                total += read;
            return Results.Ok(new { bytes = total });
        });
    }
}
