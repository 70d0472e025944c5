/*
 * Holds two in-memory string tables, Russian and English, which the constructor fills with
 * identical keys, and serves lookups from the table that matches the current language. The
 * starting language comes from the operating system UI culture: ru when it is Russian, en for
 * anything else. SetLanguage changes the language and raises LanguageChanged so subscribers can
 * refresh their text. Get and the indexer read the current table on every call, so no cached
 * result survives a switch. Instance gives one lazily created shared object, and the public
 * constructor also allows separate objects with their own language state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Valnetec.Infrastructure.Services;

/// <summary>
/// VALNETEC Native Localization Service. Supports live runtime language switching between
/// Russian (ru) and English (en) across the entire UI shell and all modules.
/// </summary>
public sealed class LocalizationService
{
    private static LocalizationService? _instance;
    /// <summary>
    /// Created on first read by ??=; later reads return the same object, whose constructor has
    /// already read the OS culture.
    /// </summary>
    public static LocalizationService Instance => _instance ??= new LocalizationService();

    /// <summary>
    /// Overwritten by the constructor's culture detection before any caller can read it.
    /// </summary>
    public string CurrentLanguage { get; private set; } = "ru";
    public event EventHandler? LanguageChanged;

    /// <summary>
    /// Both flags use exact, case-sensitive comparison; every assignment stores "ru" or "en" in
    /// lower case, so exactly one flag is true.
    /// </summary>
    public bool IsEnglish => CurrentLanguage == "en";
    public bool IsRussian => CurrentLanguage == "ru";

    /// <summary>
    /// Keys match case-insensitively, so Get("NAV.Dashboard") finds the nav.dashboard entry; values
    /// are returned exactly as stored.
    /// </summary>
    private readonly Dictionary<string, string> _ru = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _en = new(StringComparer.OrdinalIgnoreCase);

    public LocalizationService()
    {
        // The tables are filled before the language is chosen; the constructor raises no
        // LanguageChanged, and no handler could be attached yet anyway.
        InitializeDictionaries();

        // Auto-detect OS default language on startup
        string systemLang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLowerInvariant();
        // For example, a de-DE or fr-FR system starts in English and a ru-RU system starts in
        // Russian.
        CurrentLanguage = systemLang == "ru" ? "ru" : "en";
    }

    /// <summary>
    /// Switches the current application language at runtime and fires LanguageChanged.
    /// </summary>
    public void SetLanguage(string language)
    {
        // Lower-casing first lets "RU" or "En" select a language; a null argument fails here.
        language = language.ToLowerInvariant();
        if (language != "ru" && language != "en")
        {
            // Any other code, such as "de", becomes en, so an unsupported request can still switch
            // a Russian UI to English.
            language = "en"; // Default to English
        }

        // Re-selecting the current language does nothing and raises no event, so handlers run only
        // on a real switch.
        if (CurrentLanguage != language)
        {
            CurrentLanguage = language;
            // Raised synchronously on the calling thread after CurrentLanguage is updated, so
            // handlers that call Get see the new language.
            LanguageChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Resolves a localized string by key. Falls back to the default text, or the key itself, if missing.
    /// </summary>
    public string Get(string key, string? defaultText = null)
    {
        // Only IsEnglish is tested; any other state reads the Russian table.
        var dict = IsEnglish ? _en : _ru;
        if (dict.TryGetValue(key, out var val))
        {
            return val;
        }
        // There is no cross-table fallback, which cannot matter while both tables share the same
        // keys. Get("x.missing") returns "x.missing", and Get("x.missing", "Home") returns "Home".
        return defaultText ?? key;
    }

    /// <summary>
    /// Shorthand indexer for lookup by key.
    /// </summary>
    public string this[string key] => Get(key);

    /// <summary>
    /// Called once from the constructor; keys use dotted prefixes such as nav,
    /// page.&lt;section&gt;.title/.sub, metric, btn, driver, storage and opt to group entries by
    /// screen area.
    /// </summary>
    private void InitializeDictionaries()
    {
        // --- Shell Navigation & Top Bar ---
        Add("nav.dashboard", "Главная", "Dashboard");
        Add("nav.diagnostics", "Оптимизация ПК", "PC Diagnostics");
        Add("nav.performance", "Паспорт ПК", "Performance & Specs");
        Add("nav.games", "Игровые профили", "Game Profiles");
        Add("nav.drivers", "Драйверы", "Drivers");
        Add("nav.monitor", "Мониторинг", "Hardware Monitor");
        Add("nav.stability", "Стабильность", "Stability & Power");
        Add("nav.startup", "Автозагрузка", "Startup Apps");
        Add("nav.storage", "Накопители", "Storage & Disks");
        Add("nav.network", "Сеть", "Network & Ping");
        Add("nav.assistant", "Разбор ошибки", "Error Assistant");
        Add("nav.history", "История", "Scan History");
        Add("nav.settings", "Настройки", "Settings");
        Add("nav.profile", "Профиль", "User Profile");
        Add("nav.about", "О приложении", "About VALNETEC");

        // --- Page Titles & Headers ---
        Add("page.dashboard.title", "Сделаем ваш ПК быстрее.", "Make your PC faster.");
        // Both languages hold the same English text, so switching leaves this subtitle unchanged.
        Add("page.dashboard.sub", "Optimize. Boost. Play beyond limits.", "Optimize. Boost. Play beyond limits.");

        Add("page.diagnostics.title", "Оптимизация начинается с фактов.", "Optimization starts with facts.");
        Add("page.diagnostics.sub", "Быстрая диагностика · понятный отчёт · следующий шаг.", "Fast diagnostics · clear findings · next step.");

        Add("page.performance.title", "Паспорт и эксперименты.", "Hardware Specs & Benchmarks.");
        Add("page.performance.sub", "Сравнивайте «до / после» только при подтверждённых условиях.", "Compare before & after under verified conditions.");

        Add("page.games.title", "Подготовьте ПК к игре.", "Prepare your PC for gaming.");
        Add("page.games.sub", "Игровые профили с настройками под вашим контролем.", "Tailored game profiles with total control.");

        Add("page.drivers.title", "Оборудование и драйверы.", "Hardware & Driver Center.");
        Add("page.drivers.sub", "Загружайте проверенные драйверы напрямую в приложении.", "Download verified drivers directly inside the app.");

        Add("page.storage.title", "Накопители и скорость дисков.", "Storage Health & Speed Optimizer.");
        Add("page.storage.sub", "Диагностика SMART, оптимизация TRIM, ускорение NTFS и кэш.", "SMART telemetry, TRIM optimization, NTFS speed boost.");

        Add("page.network.title", "Ваше подключение в деталях.", "Network & Ping Optimization.");
        Add("page.network.sub", "QoS DSCP 46, TCP NoDelay, DNS-бенчмарк и проверка буферблоата.", "QoS DSCP 46, TCP NoDelay, Auto-Best DNS & Bufferbloat test.");

        Add("page.monitor.title", "Следите за производительностью.", "Hardware Performance Monitor.");
        Add("page.monitor.sub", "Текущая нагрузка CPU, GPU и памяти, без синтетических данных.", "Live CPU, GPU & RAM metrics without synthetic distortion.");

        Add("page.stability.title", "Стабильность, тепло и питание.", "Stability, Heat & Power.");
        Add("page.stability.sub", "WHEA-Logger, TDR сбои, таймеры ядра и схемы питания.", "WHEA-Logger, GPU TDR errors, kernel timers & power plans.");

        Add("page.settings.title", "VALNETEC. Под вашим контролем.", "VALNETEC. Under your control.");
        Add("page.settings.sub", "Параметры приложения и статус возможностей версии 0.2.", "Application preferences and engine status v0.2.0.");

        Add("page.profile.title", "Ваш профиль VALNETEC.", "Your VALNETEC Profile.");
        Add("page.profile.sub", "Управление подпиской, ключами и облачной синхронизацией.", "Manage your subscription, licenses & cloud sync.");

        Add("page.about.title", "О платформе VALNETEC.", "About VALNETEC Platform.");
        Add("page.about.sub", "Архитектура ядра, 8 уровней оптимизации и прозрачный контроль.", "Kernel architecture, 8 optimization pillars & zero-bloat policy.");

        // --- Dashboard Cards & Live Metrics ---
        Add("metric.cpu", "Загрузка CPU", "CPU Usage");
        Add("metric.gpu", "Загрузка GPU", "GPU Usage");
        Add("metric.ram", "Использование RAM", "Memory Usage");
        Add("metric.disk", "Занято места", "Disk Space Used");
        Add("metric.temp", "Температура CPU", "CPU Temperature");
        Add("metric.sensors", "Датчики системы", "Hardware Sensors");

        // --- Buttons & Core Actions ---
        Add("btn.scan", "Начать диагностику", "Start Diagnostics");
        Add("btn.report", "Открыть отчёт →", "Open Report →");
        // The letters separated by spaces are part of the stored value, so callers render the
        // spacing as returned.
        Add("status.system", "С О С Т О Я Н И Е   С И С Т Е М Ы", "S Y S T E M   S T A T U S");
        Add("search.placeholder", "Поиск игр, настроек, разделов…", "Search games, settings, sections…");
        Add("btn.apply", "Применить", "Apply");
        Add("btn.save", "Сохранить", "Save");
        Add("btn.cancel", "Отмена", "Cancel");
        Add("btn.refresh", "Обновить", "Refresh");
        Add("btn.back", "← Вернуться на Главную", "← Back to Dashboard");
        // Symbols such as arrows and ⚡ are stored inside the values, so callers need not add them.
        Add("btn.buy", "⚡ Оформить / улучшить подписку", "⚡ Upgrade / Purchase Subscription");
        Add("btn.change_account", "Сменить аккаунт / Вход", "Switch Account / Login");
        Add("btn.web_cabinet", "Личный кабинет на сайте ↗", "Web Personal Account ↗");

        // --- Driver Center ---
        Add("driver.btn.direct_download", "⚡ Скачать в приложении", "⚡ Download in App");
        Add("driver.btn.downloading", "Загрузка драйвера…", "Downloading driver…");
        Add("driver.btn.install", "▶ Установить драйвер", "▶ Launch Installer");
        Add("driver.catalog", "Каталог Microsoft WHQL ↗", "Microsoft WHQL Catalog ↗");
        Add("driver.vendor_site", "Сайт производителя ↗", "Vendor Website ↗");

        // --- Storage & Optimization ---
        Add("storage.audit.title", "⚡ Диагностика и ускорение накопителей", "⚡ Storage Diagnostics & Speed Optimization");
        Add("storage.btn.run_audit", "⚡ Запустить полную диагностику дисков", "⚡ Run Full Disk Health & Speed Audit");
        Add("storage.btn.apply_critical", "⚡ Применить все критические исправления", "⚡ Apply Critical Speed Fixes");
        Add("storage.critical.title", "⚡ Реально необходимые исправления (Критические для скорости)", "⚡ High-Impact & Critical Fixes (Essential for Speed)");
        Add("storage.optional.title", "✨ Рекомендуемые / По желанию (Дополнительные твики)", "✨ Optional / Speed Tweaks (Fine-Tuning)");

        Add("opt.critical.title", "⚡ Реально необходимые оптимизации (Критические / Игровой буст)", "⚡ High-Impact & Essential Optimizations (Game Boost)");
        Add("opt.optional.title", "✨ Рекомендуемые оптимизации / По желанию", "✨ Optional Recommendations / Fine-Tuning");
    }

    private void Add(string key, string ru, string en)
    {
        // Indexer assignment means a repeated key overwrites the earlier pair instead of throwing,
        // and writing both tables together keeps their key sets identical.
        _ru[key] = ru;
        _en[key] = en;
    }
}
