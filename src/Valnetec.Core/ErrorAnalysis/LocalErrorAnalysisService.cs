/*
 * Matches pasted Windows error text against a fixed in-memory catalog of rules and returns
 * read-only guidance, plus filtered type-ahead hints for an input box. Analyze cleans the text
 * with CleanInput, then runs a fixed sequence of detectors: exact tokens through FindTokens and
 * ContainsToken, regular expressions through FindRegex, the Device Manager code through the
 * PnpProblem pattern, and the event-log BugCheck pattern. Each detector's evidence goes to Add,
 * which looks its rule up by id in Catalog and appends at most one recommendation per id, so the
 * recommendation order follows the order of the Add calls. Every rule is built by Rule with
 * manual-guidance action and low risk. All static state is readonly and built once, and the class
 * keeps no per-instance state.
 */
using System.Text.RegularExpressions;
using Valnetec.Core.Models;
using Valnetec.Core.Services;

namespace Valnetec.Core.ErrorAnalysis;

/// <summary>
/// Holds no instance fields: every member reads only its arguments and the static readonly Catalog,
/// PnpProblem and BugCheck, so Shared and any freshly constructed instance give identical results
/// for the same input.
/// </summary>
public sealed class LocalErrorAnalysisService : ILocalErrorAnalysisService
{
    /// <summary>
    /// Static initializers run in declaration order, so this instance is created before Catalog,
    /// PnpProblem and BugCheck are assigned. That is harmless while the implicit constructor
    /// touches no static field; a constructor that read Catalog would see null here.
    /// </summary>
    public static LocalErrorAnalysisService Shared { get; } = new();

    /// <summary>
    /// ToArray copies the catalog into a new array on every call, in catalog order, so a caller
    /// that replaces or reorders entries in its copy leaves Catalog, and therefore Analyze,
    /// unchanged.
    /// </summary>
    public IReadOnlyList<ErrorKnowledgeRule> GetKnowledgeCatalog()
        => Catalog.ToArray();

    /// <summary>
    /// Type-ahead hints from a fixed list that is separate from Catalog: its Code values are
    /// display strings, not rule ids, and nothing ties them to the rules Analyze can return. A null
    /// prefix is accepted because CleanInput turns it into an empty string. A zero or negative
    /// maxCount gives an empty array, because Take returns no elements for counts below one.
    /// </summary>
    public IReadOnlyList<ErrorSuggestion> GetSuggestions(string prefix, int maxCount = 10)
    {
        // Same cleaning as Analyze: outer white space and quote marks go, so a pasted «0x8007»
        // searches as 0x8007. Quote marks inside the prefix stay and take part in the substring
        // test.
        var normalized = CleanInput(prefix);
        // Built anew on every call. Its order matters twice: a blank prefix returns entries
        // straight from the top, and when filtering, entries that tie on both ranking keys keep
        // this order. Code and Title drive the ranking; all four fields join the substring test,
        // so a prefix such as BSOD finds the stop-code entries through their Category alone, and
        // since none of their codes or titles start with it, they come back in list order.
        var all = new List<ErrorSuggestion>
        {
            new("0x80070005", "0x80070005 · Ошибка доступа при обновлении Windows (Access Denied)", "Windows Update", "Отказ в правах доступа к файлам или службам обновления"),
            new("0x80070002", "0x80070002 · Файл не найден (ERROR_FILE_NOT_FOUND)", "Установка / Игры", "Отсутствует запрашиваемый файл игры или обновления"),
            new("Code 43", "Code 43 · Устройство остановлено (сбой видеокарты / драйвера)", "Видеокарта / Драйвер", "Видеокарта отключена Windows из-за сбоя драйвера, VRAM или питания"),
            new("0xC0000005", "0xC0000005 · Нарушение прав доступа к памяти (Access Violation)", "Игры / Приложения", "Самый частый сбой игр при вылете на рабочий стол"),
            new("0xC000007B", "0xC000007B · Неверный формат образа (разрядность DLL x86/x64)", "Игры / DLL", "Несовпадение 32-битных и 64-битных библиотек Visual C++"),
            new("0x00000116", "0x00000116 · VIDEO_TDR_FAILURE (сброс видеодрайвера)", "Синий экран (BSOD)", "Таймаут видеодрайвера: видеокарта перестала отвечать"),
            new("0x00000124", "0x00000124 · WHEA_UNCORRECTABLE_ERROR (аппаратная ошибка CPU)", "Синий экран (BSOD)", "Аппаратный сбой процессора, нестабильность разгона или перегрев"),
            new("0x0000000A", "0x0000000A · IRQL_NOT_LESS_OR_EQUAL (сбой ядра/памяти)", "Синий экран (BSOD)", "Обращение к памяти ядра с некорректным приоритетом прерываний"),
            new("0x0000001A", "0x0000001A · MEMORY_MANAGEMENT (дефект оперативной памяти)", "Синий экран (BSOD)", "Сбой планки RAM, плохой контакт в слоте или разгон XMP"),
            new("0x000000EF", "0x000000EF · CRITICAL_PROCESS_DIED (отключение SSD/NVMe)", "Синий экран (BSOD)", "Внезапное отключение накопителя или завершение службы Windows"),
            new("0x00000133", "0x00000133 · DPC_WATCHDOG_VIOLATION (зависание контроллера SSD/Wi-Fi)", "Синий экран (BSOD)", "Зависание очереди DPC в драйвере накопителя или сети"),
            new("0x80070070", "0x80070070 · Недостаточно свободного места на диске", "Диски / Хранилище", "На системном диске C: закончилось место для операции"),
            new("0x80070422", "0x80070422 · Служба обновления отключена", "Windows Update", "Служба wuauserv или BITS отключена в конфигурации служб"),
            new("0x80073712", "0x80073712 · Повреждено хранилище компонентов WinSxS", "Windows Update", "Требуется восстановление хранилища компонентов через DISM"),
            new("0x800F081F", "0x800F081F · Исходные файлы обновления не найдены", "Windows Update", "Отсутствуют файлы компонентов для установки .NET / обновления"),
            new("Code 10", "Code 10 · Запуск устройства невозможен (This device cannot start)", "Оборудование / Диспетчер", "Драйвер не смог инициализировать устройство"),
            new("Code 28", "Code 28 · Для этого устройства не установлены драйверы", "Драйверы", "В системе отсутствует INF-пакет для оборудования"),
            new("Code 39", "Code 39 · Драйвер заблокирован (конфликт Изоляции ядра / HVCI)", "Драйверы / Безопасность", "Windows заблокировала драйвер без WHQL-подписи"),
            new("VCRUNTIME140.dll", "VCRUNTIME140.dll · Отсутствует компонент Visual C++", "Библиотеки DLL", "Требуется установка пакета Visual C++ Redistributable 2015-2022"),
            new("DXGI_ERROR_DEVICE_REMOVED", "DXGI_ERROR_DEVICE_REMOVED · Сброс графического устройства DirectX", "DirectX / Игры", "Потеря связи игры с видеокартой из-за сброса драйвера"),
            new("nvlddmkm.sys", "nvlddmkm.sys · Сбой видеодрайвера NVIDIA (LiveKernelEvent 141)", "NVIDIA / Видеокарта", "Падение драйвера NVIDIA nvlddmkm.sys из-за разгона, питания или перегрева"),
            new("amdkmdag.sys", "amdkmdag.sys · Таймаут драйвера AMD Radeon (WattMan reset)", "AMD / Видеокарта", "Таймаут драйвера AMD Adrenalin и сброс настроек производительности"),
            new("0xC0000409", "0xC0000409 · Переполнение буфера стека (Stack Buffer Overrun)", "Игры / Приложения", "Защита стека завершила процесс в игре или лаунчере"),
            new("0x80004005", "0x80004005 · Неопределенная ошибка операции (E_FAIL)", "Система / Ошибки", "Универсальный сбой COM/Windows при доступе или установке"),
            new("EasyAntiCheat", "EasyAntiCheat 30005 · Ошибка запуска службы античита", "Античит / Игры", "Блокировка службы EasyAntiCheat сторонними программами или тестовым режимом"),
            new("Intel AX211", "Intel AX211 / Netwtw10.sys · Сбой Wi-Fi / Bluetooth (Code 39)", "Сеть / Драйверы", "Драйвер беспроводного адаптера Intel заблокирован или поврежден")
        };

        // Null and whitespace-only prefixes reach this test as an empty string, because CleanInput
        // has already collapsed them.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            // No filtering or ranking. With the default maxCount of 10 this is the first ten
            // entries, from the first update code down to the 0x000000EF entry; with a maxCount
            // above the list size, all 26 entries come back.
            return all.Take(maxCount).ToArray();
        }

        // A hint is kept when the prefix appears anywhere in the code, title, category or
        // description, ignoring case. Hints whose code starts with the prefix come first, then
        // those whose title starts with it. LINQ ordering is stable, so ties keep list order. For
        // example, "0x8007" ranks every "0x8007…" code first, in list order. "0x80004005" does not
        // contain "0x8007", so it is excluded unless another field holds the text.
        return all
            .Where(s => s.Code.Contains(normalized, StringComparison.OrdinalIgnoreCase) ||
                        s.Title.Contains(normalized, StringComparison.OrdinalIgnoreCase) ||
                        s.Category.Contains(normalized, StringComparison.OrdinalIgnoreCase) ||
                        s.Description.Contains(normalized, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(s => s.Code.StartsWith(normalized, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(s => s.Title.StartsWith(normalized, StringComparison.OrdinalIgnoreCase))
            .Take(maxCount)
            .ToArray();
    }

    /// <summary>
    /// Compares the text against tokens and patterns only; nothing in it is run, and every returned
    /// rule was built by Rule with manual guidance only and low risk. origin is copied into
    /// InputOrigin on both the empty-input and the matched path, so the result always says where
    /// its text came from.
    /// </summary>
    public ErrorAnalysisResult Analyze(
        string text,
        ErrorAnalysisInputOrigin origin = ErrorAnalysisInputOrigin.ManualText)
    {
        // Cleaned once here and passed to every detector. ContainsToken's whole-text equality test
        // then sees the bare code even when the user pasted it in quotes: “0x80070005” becomes
        // equal to the token 0x80070005.
        var normalized = CleanInput(text);
        // Empty input stops before any detector runs. Only InputOrigin and Detail are set, so
        // ObservedEvidence and Recommendations keep whatever initial values ErrorAnalysisResult
        // gives them.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return new ErrorAnalysisResult
            {
                InputOrigin = origin,
                Detail = "Введите код или текст ошибки. Текст анализируется только локально и не выполняется как команда."
            };
        }

        // Filled in the order of the Add calls below: update codes, the Device Manager code, stop
        // codes, driver names, application exception codes, then DLL names and event patterns,
        // with BugCheck last. The result lists recommendations in this order; nothing ranks them
        // by how much evidence each has.
        var recommendations = new List<ErrorRecommendation>();

        // Код Windows Update / Службы
        Add(Catalog, recommendations, "WIN-UPDATE-ACCESS-DENIED",
            FindTokens(normalized, ErrorEvidenceKind.UserSuppliedErrorCode, "0x80070005", "E_ACCESSDENIED", "ERROR_ACCESS_DENIED"));
        // FindTokens returns one entry per spelling found, and Add takes the first entry's
        // MatchedText as the headline. For "0x80070002 ERROR_FILE_NOT_FOUND" that gives two
        // entries and the headline 0x80070002. Typing 80070002 alone still matches: ContainsToken
        // also tries the token without its 0x, and the entry records the token spelling
        // 0x80070002, not the input.
        Add(Catalog, recommendations, "WIN-FILE-NOT-FOUND",
            FindTokens(normalized, ErrorEvidenceKind.UserSuppliedErrorCode, "0x80070002", "ERROR_FILE_NOT_FOUND"));
        // Differs from 0x80070002 in its last digit only; the boundary check keeps them apart, so
        // neither token matches inside the other or inside a longer hex string with more digits.
        Add(Catalog, recommendations, "WIN-PATH-NOT-FOUND",
            FindTokens(normalized, ErrorEvidenceKind.UserSuppliedErrorCode, "0x80070003", "ERROR_PATH_NOT_FOUND"));
        Add(Catalog, recommendations, "WIN-INVALID-DATA",
            FindTokens(normalized, ErrorEvidenceKind.UserSuppliedErrorCode, "0x8007000D", "ERROR_INVALID_DATA"));
        // Code-based only: it needs 0x80070070 or ERROR_DISK_FULL in the text. The phrase-based
        // DISK-LOW-FREE-SPACE detector further down is independent, so a text with both the code
        // and a "free space below 10%" phrase yields both recommendations.
        Add(Catalog, recommendations, "WIN-DISK-FULL",
            FindTokens(normalized, ErrorEvidenceKind.UserSuppliedErrorCode, "0x80070070", "ERROR_DISK_FULL"));
        Add(Catalog, recommendations, "WIN-SERVICE-DISABLED",
            FindTokens(normalized, ErrorEvidenceKind.UserSuppliedErrorCode, "0x80070422", "ERROR_SERVICE_DISABLED"));
        Add(Catalog, recommendations, "WIN-COMPONENT-STORE-CORRUPT",
            FindTokens(normalized, ErrorEvidenceKind.UserSuppliedErrorCode, "0x80073712", "ERROR_SXS_COMPONENT_STORE_CORRUPT"));
        // The symbolic names are matched whole and case-insensitively, so cbs_e_source_not_found
        // counts, while the same name with a further underscore suffix does not, because the
        // lookahead rejects the underscore.
        Add(Catalog, recommendations, "WIN-SOURCE-NOT-FOUND",
            FindTokens(normalized, ErrorEvidenceKind.UserSuppliedErrorCode, "0x800F081F", "CBS_E_SOURCE_NOT_FOUND"));
        Add(Catalog, recommendations, "WIN-INSTALLERS-FAILED",
            FindTokens(normalized, ErrorEvidenceKind.UserSuppliedErrorCode, "0x800F0922", "CBS_E_INSTALLERS_FAILED"));
        Add(Catalog, recommendations, "WIN-INSTALL-FATAL",
            FindTokens(normalized, ErrorEvidenceKind.UserSuppliedErrorCode, "0x80070643", "ERROR_INSTALL_FAILURE"));
        // The bare number is listed beside the 0x spelling. For the input 80004005 both match: the
        // 0x token through its stripped form and the bare token directly, so the rule gets two
        // entries with matched texts 0x80004005 and 80004005. E_FAIL counts only where no letter,
        // digit or underscore touches it: "E_FAIL:" matches, E_FAILED does not.
        Add(Catalog, recommendations, "WIN-UNSPECIFIED-ERROR",
            FindTokens(normalized, ErrorEvidenceKind.UserSuppliedErrorCode, "0x80004005", "80004005", "E_FAIL"));

        // Коды диспетчера устройств (Device Manager)
        var pnpProblem = FindPnpProblem(normalized);
        // Unlike the fixed-id token detectors, this detector yields at most one entry, and the
        // digits it found choose which of six rule ids to add.
        if (pnpProblem.Count > 0)
        {
            // MatchedText holds only the digits the pattern captured, e.g. 43 from "(Code 43)" or
            // "код: 43", so the branches below are ordinal comparisons of digit strings.
            var code = pnpProblem[0].MatchedText;
            // Codes 43, 10, 28, 39 and 52 each have their own rule; any other non-zero code, such
            // as the 7 in "Code 7" or the 22 in "error 22", falls to the generic
            // PNP-DEVICE-PROBLEM rule. Exactly one of these ids is added per analysis, and
            // whichever it is receives the same any_nonzero evidence.
            if (code == "43") Add(Catalog, recommendations, "PNP-CODE-43", pnpProblem);
            else if (code == "10") Add(Catalog, recommendations, "PNP-CODE-10", pnpProblem);
            else if (code == "28") Add(Catalog, recommendations, "PNP-CODE-28", pnpProblem);
            else if (code == "39") Add(Catalog, recommendations, "PNP-CODE-39", pnpProblem);
            else if (code == "52") Add(Catalog, recommendations, "PNP-CODE-52", pnpProblem);
            else Add(Catalog, recommendations, "PNP-DEVICE-PROBLEM", pnpProblem);
        }

        // Синие экраны (BSOD / Голубые экраны)
        Add(Catalog, recommendations, "BSOD-WHEA-UNCORRECTABLE",
            FindTokens(normalized, ErrorEvidenceKind.ErrorName, "WHEA_UNCORRECTABLE_ERROR", "0x00000124", "0x124"));
        // Besides the name, each stop code is listed in long and short hex, and ContainsToken also
        // tries every 0x token without its prefix. So "код 116" matches 0x116 through a standalone
        // 116 and adds this rule. The same text also satisfies the Device Manager pattern as code
        // 116, so PNP-DEVICE-PROBLEM is added too, and listed first because its detector runs
        // earlier.
        Add(Catalog, recommendations, "BSOD-VIDEO-TDR",
            FindTokens(normalized, ErrorEvidenceKind.ErrorName, "VIDEO_TDR_FAILURE", "0x00000116", "0x116"));
        // The short form 0x117 also matches a standalone 117. For "LiveKernelEvent 117" this rule
        // is added through that bare number, and the driver-crash rule further down is added
        // through its own "LiveKernelEvent 117" token, so one phrase gives two recommendations.
        Add(Catalog, recommendations, "BSOD-VIDEO-TDR-TIMEOUT",
            FindTokens(normalized, ErrorEvidenceKind.ErrorName, "VIDEO_TDR_TIMEOUT_DETECTED", "0x00000117", "0x117"));
        // The token boundary rule keeps nested names apart: in DRIVER_IRQL_NOT_LESS_OR_EQUAL the
        // inner IRQL_NOT_LESS_OR_EQUAL is preceded by an underscore, which the lookbehind rejects,
        // so only BSOD-DRIVER-IRQL is added for it, not this rule.
        Add(Catalog, recommendations, "BSOD-IRQL",
            FindTokens(normalized, ErrorEvidenceKind.ErrorName, "IRQL_NOT_LESS_OR_EQUAL", "0x0000000A"));
        // The stripped short form is 1E, which matches only when bounded on both sides: "0x1E" or
        // "stop 1e" count, while "1E5" and "a1e" do not, because a digit follows or a letter
        // precedes.
        Add(Catalog, recommendations, "BSOD-KMODE-EXCEPTION",
            FindTokens(normalized, ErrorEvidenceKind.ErrorName, "KMODE_EXCEPTION_NOT_HANDLED", "0x0000001E", "0x1E"));
        // The stripped short form is the bare number 50, which counts wherever it stands alone.
        // The lookahead rejects only a following letter, digit or underscore, so a 50 followed by
        // a space, a comma or a percent sign is enough to add this rule.
        Add(Catalog, recommendations, "BSOD-PAGE-FAULT",
            FindTokens(normalized, ErrorEvidenceKind.ErrorName, "PAGE_FAULT_IN_NONPAGED_AREA", "0x00000050", "0x50"));
        Add(Catalog, recommendations, "BSOD-KERNEL-SECURITY-CHECK",
            FindTokens(normalized, ErrorEvidenceKind.ErrorName, "KERNEL_SECURITY_CHECK_FAILURE", "0x00000139", "0x139"));
        // Matching ignores case, so a lowercase memory_management counts, and so does the bare 1A
        // or 1a left after stripping 0x from 0x1A.
        Add(Catalog, recommendations, "BSOD-MEMORY-MANAGEMENT",
            FindTokens(normalized, ErrorEvidenceKind.ErrorName, "MEMORY_MANAGEMENT", "0x0000001A", "0x1A"));
        Add(Catalog, recommendations, "BSOD-CRITICAL-PROCESS-DIED",
            FindTokens(normalized, ErrorEvidenceKind.ErrorName, "CRITICAL_PROCESS_DIED", "0x000000EF", "0xEF"));
        Add(Catalog, recommendations, "BSOD-DRIVER-POWER-STATE",
            FindTokens(normalized, ErrorEvidenceKind.ErrorName, "DRIVER_POWER_STATE_FAILURE", "0x0000009F", "0x9F"));
        Add(Catalog, recommendations, "BSOD-DPC-WATCHDOG",
            FindTokens(normalized, ErrorEvidenceKind.ErrorName, "DPC_WATCHDOG_VIOLATION", "0x00000133", "0x133"));
        // The stripped forms are 0000007B and 7B; either standing alone adds this rule. The
        // application code 0xc000007b does not add it: there the 7b is preceded by a digit and the
        // longer run has one zero fewer than 0000007B.
        Add(Catalog, recommendations, "BSOD-INACCESSIBLE-BOOT-DEVICE",
            FindTokens(normalized, ErrorEvidenceKind.ErrorName, "INACCESSIBLE_BOOT_DEVICE", "0x0000007B", "0x7B"));
        // Runs after BSOD-IRQL; because of the underscore before the inner name, one occurrence of
        // this longer name never adds both rules.
        Add(Catalog, recommendations, "BSOD-DRIVER-IRQL",
            FindTokens(normalized, ErrorEvidenceKind.ErrorName, "DRIVER_IRQL_NOT_LESS_OR_EQUAL", "0x000000D1", "0xD1"));

        // Драйверы видеокарт и Wi-Fi адаптеров
        Add(Catalog, recommendations, "NVIDIA-NVLDDMKM-CRASH",
            FindTokens(normalized, ErrorEvidenceKind.ErrorName, "nvlddmkm.sys", "nvlddmkm", "LiveKernelEvent 141", "LiveKernelEvent 117"));
        // Each driver file is listed with and without .sys. A text with the .sys name satisfies
        // both tokens, because the dot after the bare name is neither letter, digit nor
        // underscore, so the rule gets two entries and the .sys spelling as its headline, being
        // listed first.
        Add(Catalog, recommendations, "AMD-TIMEOUT-CRASH",
            FindTokens(normalized, ErrorEvidenceKind.ErrorName, "amdkmdag.sys", "amdkmdag", "AMD Driver Timeout", "WattMan"));
        // Model tokens count alone, without the driver file name; the lookahead stops a model
        // token from matching when another digit follows it. FindTokens gives every token here the
        // ErrorName kind, model numbers included.
        Add(Catalog, recommendations, "INTEL-WIFI-CODE39",
            FindTokens(normalized, ErrorEvidenceKind.ErrorName, "Netwtw10.sys", "Netwtw10", "AX211", "AX200", "AX201"));
        // Tagged UserSuppliedErrorCode although the tokens are adapter chip and driver names; the
        // kind only labels the evidence and plays no part in matching.
        Add(Catalog, recommendations, "MEDIATEK-WIFI-CODE10",
            FindTokens(normalized, ErrorEvidenceKind.UserSuppliedErrorCode, "MT7921", "MT7922", "mtkwl6ex.sys"));

        // Коды исключений приложений
        Add(Catalog, recommendations, "APP-ACCESS-VIOLATION",
            FindTokens(normalized, ErrorEvidenceKind.UserSuppliedErrorCode, "0xc0000005", "c0000005", "STATUS_ACCESS_VIOLATION"));
        // Each exception code is listed with and without 0x. Text 0xC000007B gives one entry: the
        // bare token is preceded by the letter x, which the lookbehind rejects. Text C000007B
        // alone gives two, since the 0x token matches through its stripped form and the bare token
        // directly; the headline is then 0xc000007b, the first token's spelling.
        Add(Catalog, recommendations, "APP-STATUS-INVALID-IMAGE",
            FindTokens(normalized, ErrorEvidenceKind.UserSuppliedErrorCode, "0xc000007b", "c000007b", "STATUS_INVALID_IMAGE_FORMAT"));
        Add(Catalog, recommendations, "APP-DLL-INIT-FAILED",
            FindTokens(normalized, ErrorEvidenceKind.UserSuppliedErrorCode, "0xc0000142", "c0000142", "STATUS_DLL_INIT_FAILED"));
        // The STATUS_ name alone is enough to add the rule; its entry still carries
        // UserSuppliedErrorCode, because FindTokens tags every token with the kind passed to the
        // call, whatever kind the catalog lists for that signal.
        Add(Catalog, recommendations, "APP-ILLEGAL-INSTRUCTION",
            FindTokens(normalized, ErrorEvidenceKind.UserSuppliedErrorCode, "0xc000001d", "c000001d", "STATUS_ILLEGAL_INSTRUCTION"));
        // For "STATUS_STACK_BUFFER_OVERRUN (0xC0000409)" the rule gets two entries: the 0x token,
        // bounded by parentheses, and the name. The bare c0000409 is skipped because x precedes
        // it, and the headline is 0xc0000409 since that token is tested first.
        Add(Catalog, recommendations, "APP-STACK-BUFFER-OVERRUN",
            FindTokens(normalized, ErrorEvidenceKind.UserSuppliedErrorCode, "0xc0000409", "c0000409", "STATUS_STACK_BUFFER_OVERRUN"));
        // FindTokens applies ErrorName to every token here, the plain numbers included. 30005 and
        // 10011 count wherever they stand alone, with no keyword near them; "Untrusted system
        // file" must appear as that phrase with single spaces, though case is ignored.
        Add(Catalog, recommendations, "GAME-ANTICHEAT-ERROR",
            FindTokens(normalized, ErrorEvidenceKind.ErrorName, "EasyAntiCheat", "BattlEye", "30005", "10011", "Untrusted system file"));

        // Отсутствующие библиотеки DLL
        Add(Catalog, recommendations, "APP-VC-RUNTIME",
            FindRegex(normalized, ErrorEvidenceKind.LibraryName, "VCRUNTIME/MSVCP/MSVCR DLL",
                @"\b(?:vcruntime\d*(?:_\d+)?|msvcp\d*|msvcr\d*)\.dll\b"));
        // Regex detectors record the text as the user typed it, one entry per match. Names must
        // end in .dll and the digits are part of each pattern: d3dx9_43.dll and d3dcompiler_47.dll
        // match, and xinput1_ takes one digit, so xinput1_3.dll matches but a two-digit suffix
        // does not. The runtime pattern above accepts vcruntime140_1.dll and msvcp140.dll, each as
        // its own entry.
        Add(Catalog, recommendations, "APP-LEGACY-DIRECTX",
            FindRegex(normalized, ErrorEvidenceKind.LibraryName, "D3DX/XINPUT/X3DAUDIO/D3DCOMPILER DLL",
                @"\b(?:d3dx9_\d+|d3dx10_\d+|d3dx11_\d+|xinput1_\d|x3daudio1_\d|d3dcompiler_\d+)\.dll\b"));
        // Matches one of the three names or one of the hex values 0x887a0005, 0x887a0006 and
        // 0x887a0007, in any case. Unlike the token detectors, the 0x prefix is required here, and
        // the closing \b means DXGI_ERROR_DEVICE_REMOVED followed by an underscore or letter does
        // not match.
        Add(Catalog, recommendations, "DXGI-DEVICE-LOST",
            FindRegex(normalized, ErrorEvidenceKind.UserSuppliedErrorCode, "DXGI_ERROR_DEVICE_REMOVED/HUNG/RESET",
                @"\b(?:DXGI_ERROR_DEVICE_(?:REMOVED|HUNG|RESET)|0x887a000[567])\b"));
        // Covers three stop-code names that no other detector lists; the signal on its catalog
        // rule is the label known_stop_code rather than any of these names.
        Add(Catalog, recommendations, "BSOD-STOP-CODE",
            FindTokens(normalized, ErrorEvidenceKind.ErrorName, "SYSTEM_SERVICE_EXCEPTION", "SYSTEM_THREAD_EXCEPTION_NOT_HANDLED", "UNEXPECTED_KERNEL_MODE_TRAP"));
        // Accepts "source: display" or "источник = display" with optional spaces around the
        // separator, or a phrase about the display driver stopping or resetting, in English or
        // Russian. There is no closing \b, so "display driver resetting" also matches; the
        // headline is only the matched phrase, e.g. "Display driver stopped", not the rest of the
        // sentence.
        Add(Catalog, recommendations, "GPU-TDR-EVENT",
            FindRegex(normalized, ErrorEvidenceKind.EventLogSource, "Display",
                @"\b(?:source\s*[:=]\s*display|источник\s*[:=]\s*display|display\s+driver\s+(?:stopped|reset)|драйвер\s+дисплея\s+(?:перестал|сброшен))"));
        // The threshold is fixed at the literal 10 percent, with optional spaces before the sign:
        // "free space is below 10%" and "свободного места менее 10 %" match, while "below 5%" and
        // "below 100%" do not, the latter because the pattern needs % right after the optional
        // spaces following 10.
        Add(Catalog, recommendations, "DISK-LOW-FREE-SPACE",
            FindRegex(normalized, ErrorEvidenceKind.VolumeFreePercent, "below_10",
                @"\b(?:free\s+space\s+(?:is\s+)?(?:below|under|less\s+than)\s*10\s*%|свободн(?:ого|ое)\s+мест[ао]\s+(?:менее|меньше)\s*10\s*%)"));
        // Added last, so a BugCheck event recommendation follows every code-based one.
        Add(Catalog, recommendations, "BSOD-BUGCHECK",
            FindBugCheck(normalized));

        // Flattens evidence from all recommendations in recommendation order and keeps the first
        // entry for each kind, signal and matched-text triple, compared ignoring case. The parts
        // are joined with the U+001F unit separator, a control character absent from every signal
        // and token here, so distinct triples such as signal ab with text c and signal a with text
        // bc cannot collapse into one key.
        var observed = recommendations
            .SelectMany(item => item.Evidence)
            .DistinctBy(item => $"{item.Kind}\u001F{item.Signal}\u001F{item.MatchedText}", StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Detail is chosen only by whether any rule matched, not by which ones; both texts are
        // fixed strings.
        return new ErrorAnalysisResult
        {
            InputOrigin = origin,
            ObservedEvidence = observed,
            Recommendations = recommendations,
            Detail = recommendations.Count == 0
                ? "В локальном справочнике совпадений нет. Сохраните полный текст, название программы и время ошибки: это поможет безопасно уточнить сценарий без догадок."
                : "Совпадения показывают проверяемые гипотезы и ручные действия. Они не подтверждают первопричину и не запускают исправления."
        };
    }

    /// <summary>
    /// Two-stage trim: Trim() first removes leading and trailing Unicode white space, then the
    /// character list strips straight and curly quotes, guillemets, backticks and the four ASCII
    /// whitespace characters, in any mix and number, from both ends. Example: ' “«0x80070005»” '
    /// becomes 0x80070005. Quotes or spaces inside the text are left as they are.
    /// </summary>
    private static string CleanInput(string raw)
    {
        // Null, empty and whitespace-only input all become an empty string, which both public
        // methods treat as no input.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "";
        }

        return raw.Trim().Trim('\'', '"', '`', '‘', '’', '“', '”', '«', '»', ' ', '\t', '\r', '\n');
    }

    /// <summary>
    /// Static rule table consulted by Add through Single, so every id must appear exactly once or
    /// Add throws when that id's detector fires. Matching does not read a rule's Signals: which
    /// text triggers a rule is set only by the Add calls in Analyze, so editing a signal here
    /// changes what callers see, not what matches, and a new rule needs its own Add call. The first
    /// five rules keep Rule's default ExampleNotValidated status and are marked knowledge_seed; all
    /// later rules pass Reviewed and documentation.
    /// </summary>
    private static readonly IReadOnlyList<ErrorKnowledgeRule> Catalog =
    [
        Rule("WIN-UPDATE-ACCESS-DENIED", ErrorDomain.WindowsUpdate, "Ошибка доступа при обновлении Windows",
            [new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x80070005")],
            "Проверить WindowsUpdateClient, CBS и контекст доступа; код сам по себе не определяет причину.",
            [
                "Запишите программу и действие, при котором появилась ошибка.",
                "Проверьте права на связанный файл и источник установщика.",
                "Не отключайте защиту Windows как универсальное исправление."
            ],
            "https://github.com/MicrosoftDocs/SupportArticles-docs",
            "Microsoft SupportArticles · seed",
            sourceType: "knowledge_seed"),
        Rule("GPU-TDR-EVENT", ErrorDomain.Graphics, "Событие сброса графического драйвера",
            [new ErrorSignalDefinition(ErrorEvidenceKind.EventLogSource, "Display")],
            "Сопоставить время сбоя с версией драйвера, WER, температурой и нагрузкой.",
            [
                "Сохраните время события и точный текст сообщения.",
                "Сверьте версию драйвера с официальной поддержкой производителя.",
                "Не меняйте TDRDelay как универсальное исправление."
            ],
            "https://github.com/MicrosoftDocs/windows-driver-docs",
            "Microsoft Windows Driver Docs · seed",
            sourceType: "knowledge_seed"),
        Rule("PNP-DEVICE-PROBLEM", ErrorDomain.Device, "Устройство сообщает код проблемы",
            [new ErrorSignalDefinition(ErrorEvidenceKind.PnpProblemCode, "any_nonzero")],
            "Получить Device Instance ID, problem code, INF и подпись драйвера.",
            [
                "Запишите код устройства и его идентификатор из Диспетчера устройств.",
                "Сохраните установленную версию драйвера перед любым изменением.",
                "Сверьте пакет только с официальной поддержкой производителя."
            ],
            "https://github.com/MicrosoftDocs/windows-driver-docs",
            "Microsoft Windows Driver Docs · seed",
            sourceType: "knowledge_seed"),
        Rule("DISK-LOW-FREE-SPACE", ErrorDomain.Storage, "Недостаточно свободного места",
            [new ErrorSignalDefinition(ErrorEvidenceKind.VolumeFreePercent, "below_10")],
            "Показать заполнение тома; порог эвристический, не означает неисправность SSD.",
            [
                "Проверьте заполнение системного и целевого томов.",
                "Перед очисткой просмотрите категории и объём файлов.",
                "Нехватка места не доказывает аппаратную неисправность накопителя."
            ],
            "https://learn.microsoft.com/windows/",
            "Microsoft Learn · seed",
            sourceType: "knowledge_seed"),
        Rule("BSOD-BUGCHECK", ErrorDomain.BlueScreen, "Обнаружено событие BugCheck",
            [new ErrorSignalDefinition(ErrorEvidenceKind.EventId, "1001")],
            "Уточнить источник события и параметры дампа, затем анализировать WinDbg.",
            [
                "Запишите Stop code, источник события и время сбоя.",
                "Проверьте, существует ли дамп памяти, не изменяя настройки его создания.",
                "Один BugCheck не определяет неисправный компонент."
            ],
            "https://github.com/MicrosoftDocs/windows-driver-docs",
            "Microsoft Windows Driver Docs · seed",
            sourceType: "knowledge_seed"),
        Rule("WIN-DISK-FULL", ErrorDomain.Storage, "Недостаточно места для операции",
            [new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x80070070")],
            "Код сообщает о нехватке места. Нужен том, который использует программа, и фактическое свободное место.",
            [
                "Проверьте свободное место на системном и целевом томах (не менее 15-20 ГБ для крупных обновлений).",
                "Уточните, какой диск использует программа или установщик.",
                "Перед очисткой просмотрите категории файлов и объём."
            ],
            "https://learn.microsoft.com/en-us/windows/win32/debug/system-error-codes--0-499-",
            "Microsoft system error codes",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("WIN-FILE-NOT-FOUND", ErrorDomain.Installation, "Файл не найден (0x80070002)",
            [new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x80070002")],
            "Код ERROR_FILE_NOT_FOUND: указанный файл не найден. Это может означать повреждение кэша обновлений, повреждение файлов игры или сбой пути.",
            [
                "Проверьте целостность файлов игры в лаунчере (Steam / Epic / VK Play).",
                "Для Windows Update выполните сброс папки SoftwareDistribution.",
                "Выполните проверку системных файлов командой DISM /Online /Cleanup-Image /RestoreHealth."
            ],
            "https://learn.microsoft.com/en-us/windows/win32/debug/system-error-codes--0-499-",
            "Microsoft system error codes",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("WIN-PATH-NOT-FOUND", ErrorDomain.Installation, "Путь не найден (0x80070003)",
            [new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x80070003")],
            "Код ERROR_PATH_NOT_FOUND: указанный каталог не существует или недоступен.",
            [
                "Проверьте правильность пути установки и букву диска в проводнике.",
                "Убедитесь, что каталог не был перемещен или защищен правами доступа."
            ],
            "https://learn.microsoft.com/en-us/windows/win32/debug/system-error-codes--0-499-",
            "Microsoft system error codes",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("WIN-INVALID-DATA", ErrorDomain.WindowsUpdate, "Недопустимые данные манифеста (0x8007000D)",
            [new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x8007000D")],
            "Код ERROR_INVALID_DATA указывает на повреждение манифеста или скачанного пакета обновления.",
            [
                "Очистите кэш обновлений: остановите службу wuauserv и очистите C:\\Windows\\SoftwareDistribution\\Download.",
                "Запустите команду sfc /scannow в командной строке администратора."
            ],
            "https://learn.microsoft.com/en-us/windows/win32/debug/system-error-codes--0-499-",
            "Microsoft system error codes",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("WIN-SERVICE-DISABLED", ErrorDomain.WindowsUpdate, "Служба отключена (0x80070422)",
            [new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x80070422")],
            "Код ERROR_SERVICE_DISABLED: служба Windows Update или зависимый компонент отключены в конфигурации служб.",
            [
                "Откройте services.msc и найдите 'Центр обновления Windows' (wuauserv).",
                "Установите тип запуска 'Вручную' или 'Автоматически' и нажмите 'Запустить'.",
                "Проверьте службу BITS (Фоновая интеллектуальная служба передачи)."
            ],
            "https://learn.microsoft.com/en-us/windows/win32/debug/system-error-codes--1000-1299-",
            "Microsoft system error codes",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("WIN-COMPONENT-STORE-CORRUPT", ErrorDomain.WindowsUpdate, "Повреждено хранилище компонентов WinSxS (0x80073712)",
            [new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x80073712")],
            "Код ERROR_SXS_COMPONENT_STORE_CORRUPT: хранилище компонентов Windows повреждено.",
            [
                "Запустите DISM /Online /Cleanup-Image /RestoreHealth от имени администратора.",
                "После завершения выполните команду sfc /scannow и перезагрузите компьютер."
            ],
            "https://learn.microsoft.com/en-us/windows/deployment/update/windows-update-error-reference",
            "Windows Update Error Reference",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("WIN-SOURCE-NOT-FOUND", ErrorDomain.WindowsUpdate, "Исходные файлы не найдены (0x800F081F)",
            [new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x800F081F")],
            "Код CBS_E_SOURCE_NOT_FOUND: Windows не может найти исходные файлы для включения компонента или обновления .NET Framework.",
            [
                "Используйте установочный образ Windows (ISO/USB) и укажите источник: DISM /Online /Enable-Feature /all /Source:D:\\sources\\sxs /LimitAccess.",
                "Убедитесь, что образ соответствует текущей сборке Windows."
            ],
            "https://learn.microsoft.com/en-us/troubleshoot/windows-client/application-management/dotnet-framework-35-installation-error-0x800f081f",
            "Microsoft Support",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("WIN-INSTALLERS-FAILED", ErrorDomain.WindowsUpdate, "Сбой установщиков компонентов (0x800F0922)",
            [new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x800F0922")],
            "Код CBS_E_INSTALLERS_FAILED: нехватка места в системном разделе EFI, блокировка сторонним VPN/антивирусом или отключенный Secure Boot.",
            [
                "Проверьте свободное место на системном разделе EFI (System Reserved).",
                "Временно отключите сторонний VPN или фаервол во время установки обновления."
            ],
            "https://learn.microsoft.com/en-us/windows/deployment/update/windows-update-error-reference",
            "Windows Update Error Reference",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("WIN-INSTALL-FATAL", ErrorDomain.Installation, "Неустранимая ошибка при установке пакета (0x80070643)",
            [new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x80070643")],
            "Код ERROR_INSTALL_FAILURE: ошибка Windows Installer / WinRE (часто недостаточный размер раздела восстановления Windows).",
            [
                "Проверьте размер раздела среды восстановления (WinRE, рекомендуется от 750 МБ).",
                "Проверьте журнал установки CBS.log для определения конкретного сбойного пакета."
            ],
            "https://learn.microsoft.com/en-us/windows/win32/msi/error-codes",
            "Microsoft MSI Error Codes",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("PNP-CODE-43", ErrorDomain.Graphics, "Код 43: Устройство остановлено (видеокарта или контроллер)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.PnpProblemCode, "43"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "Code 43")
            ],
            "Диспетчер устройств сообщает: 'Это устройство было остановлено, поскольку оно сообщило о возникновении неполадок (Код 43)'. Чаще всего возникает на видеокартах (NVIDIA/AMD) из-за сбоя видеодрайвера, нестабильности VRAM, питания или аппаратной неисправности.",
            [
                "Выполните чистую переустановку видеодрайвера через DDU (Display Driver Uninstaller) в Безопасном режиме.",
                "Сбросьте разгон GPU и VRAM в MSI Afterburner.",
                "Проверьте надежность подключения кабелей питания PCIe к видеокарте.",
                "Если чистая установка не помогает, проверьте карту на другом ПК."
            ],
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/install/cm-prob-failed-post-start",
            "Microsoft Device Manager Error Codes",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("PNP-CODE-10", ErrorDomain.Device, "Код 10: Запуск устройства невозможен",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.PnpProblemCode, "10"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "Code 10")
            ],
            "Код CM_PROB_FAILED_START: драйвер устройства не смог инициализировать оборудование из-за устаревшей версии или конфликта ресурсов.",
            [
                "Обновите драйвер устройства с официального сайта производителя материнской платы.",
                "В Диспетчере устройств нажмите 'Удалить устройство' и затем 'Обновить конфигурацию оборудования'."
            ],
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/install/cm-prob-failed-start",
            "Microsoft Device Manager Error Codes",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("PNP-CODE-28", ErrorDomain.Driver, "Код 28: Драйверы для этого устройства не установлены",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.PnpProblemCode, "28"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "Code 28")
            ],
            "Код CM_PROB_FAILED_INSTALL: для устройства не установлен совместимый драйвер.",
            [
                "Скопируйте 'ИД оборудования' (Hardware ID) из свойств устройства в Диспетчере устройств.",
                "Загрузите официальный драйвер производителя по идентификаторам VEN_XXXX&DEV_XXXX."
            ],
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/install/cm-prob-failed-install",
            "Microsoft Device Manager Error Codes",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("PNP-CODE-39", ErrorDomain.Driver, "Код 39: Драйвер заблокирован или поврежден (конфликт HVCI)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.PnpProblemCode, "39"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "Code 39")
            ],
            "Код CM_PROB_DRIVER_BLOCKED: Windows не может загрузить драйвер из-за поврежденного файла или конфликта с 'Изоляцией ядра' (Memory Integrity / HVCI).",
            [
                "Обновите драйвер до актуальной сертифицированной версии WHQL.",
                "Проверьте раздел 'Безопасность устройства -> Изоляция ядра' в Защитнике Windows."
            ],
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/install/cm-prob-driver-blocked",
            "Microsoft Device Manager Error Codes",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("PNP-CODE-52", ErrorDomain.Driver, "Код 52: Не удается проверить цифровую подпись драйвера",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.PnpProblemCode, "52"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "Code 52")
            ],
            "Код CM_PROB_UNSIGNED_DRIVER: цифровая подпись драйвера отсутствует, повреждена или отозвана Microsoft.",
            [
                "Используйте только официальные подписанные драйверы производителя.",
                "Не отключайте проверку подписи драйверов на постоянной основе."
            ],
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/install/cm-prob-unsigned-driver",
            "Microsoft Device Manager Error Codes",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("BSOD-WHEA-UNCORRECTABLE", ErrorDomain.Hardware, "WHEA_UNCORRECTABLE_ERROR (0x00000124)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "WHEA_UNCORRECTABLE_ERROR"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x00000124")
            ],
            "Windows сообщила о критической аппаратной ошибке процессора, шины PCIe или NVMe-накопителя, зафиксированной архитектурой WHEA.",
            [
                "Сохраните Stop code и проверьте события Microsoft-Windows-WHEA-Logger (Event ID 18/19/20) в журнале Windows.",
                "Сбросьте разгон CPU и андервольтинг в BIOS до штатных значений.",
                "Проверьте температуру процессора под нагрузкой и работу системы охлаждения."
            ],
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/debugger/bug-check-0x124---whea-uncorrectable-error",
            "Microsoft Bug Check 0x124",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("BSOD-VIDEO-TDR", ErrorDomain.Graphics, "VIDEO_TDR_FAILURE (0x00000116)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "VIDEO_TDR_FAILURE"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x00000116")
            ],
            "Графическая подсистема не восстановилась после таймаута (TDR). Указывает на сбой видеодрайвера, перегрев GPU/VRAM или нестабильность питания.",
            [
                "Обратите внимание на указанный файл (nvlddmkm.sys для NVIDIA, amdkmdag.sys для AMD, igdkmd64.sys для Intel).",
                "Выполните чистую установку актуального видеодрайвера с помощью DDU в Безопасном режиме.",
                "Сбросьте разгон GPU и VRAM до заводских частот."
            ],
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/debugger/bug-check-0x116---video-tdr-failure",
            "Microsoft Bug Check 0x116",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("BSOD-VIDEO-TDR-TIMEOUT", ErrorDomain.Graphics, "VIDEO_TDR_TIMEOUT_DETECTED (0x00000117)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "VIDEO_TDR_TIMEOUT_DETECTED"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x00000117")
            ],
            "Драйвер дисплея не ответил вовремя, но система смогла восстановиться (Live Kernel Dump).",
            [
                "Сверьте версию видеодрайвера с официальной поддержкой производителя.",
                "Проверьте температуру видеокарты и памяти под игровой нагрузкой."
            ],
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/debugger/bug-check-0x117---video-tdr-timeout-detected",
            "Microsoft Bug Check 0x117",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("BSOD-IRQL", ErrorDomain.BlueScreen, "IRQL_NOT_LESS_OR_EQUAL (0x0000000A)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "IRQL_NOT_LESS_OR_EQUAL"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x0000000A")
            ],
            "Процесс в режиме ядра попытался обратиться к недопустимому адресу памяти при высоком уровне приоритета прерываний.",
            [
                "Запишите строку What failed (имя сбойного .sys файла) на синем экране.",
                "Проверьте оперативную память с помощью Windows Memory Diagnostic (mdsched.exe) или MemTest86.",
                "Сбросьте профиль XMP/DOCP в BIOS для проверки стабильности."
            ],
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/debugger/bug-check-0xa--irql-not-less-or-equal",
            "Microsoft Bug Check 0x0A",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("BSOD-KMODE-EXCEPTION", ErrorDomain.BlueScreen, "KMODE_EXCEPTION_NOT_HANDLED (0x0000001E)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "KMODE_EXCEPTION_NOT_HANDLED"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x0000001E")
            ],
            "Программа в режиме ядра вызвала исключение, не перехваченное обработчиком ошибок (часто сбой драйвера оборудования).",
            [
                "Определите проблемный драйвер в дампе памяти (Minidump) с помощью BlueScreenView или WinDbg.",
                "Обновите драйверы чипсета, сетевой карты и звука."
            ],
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/debugger/bug-check-0x1e--kmode-exception-not-handled",
            "Microsoft Bug Check 0x1E",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("BSOD-PAGE-FAULT", ErrorDomain.BlueScreen, "PAGE_FAULT_IN_NONPAGED_AREA (0x00000050)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "PAGE_FAULT_IN_NONPAGED_AREA"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x00000050")
            ],
            "Запрошенная системная память не найдена в пуле невыгружаемой памяти. Причины: сбой модуля RAM, антивирусный драйвер или повреждение тома.",
            [
                "Проверьте диск командой chkdsk C: /f.",
                "Протестируйте модули оперативной памяти по отдельности.",
                "Выполните проверку целостности sfc /scannow."
            ],
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/debugger/bug-check-0x50--page-fault-in-nonpaged-area",
            "Microsoft Bug Check 0x50",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("BSOD-KERNEL-SECURITY-CHECK", ErrorDomain.BlueScreen, "KERNEL_SECURITY_CHECK_FAILURE (0x00000139)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "KERNEL_SECURITY_CHECK_FAILURE"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x00000139")
            ],
            "Ядро Windows обнаружило повреждение критических структур данных списка или стека (часто сбои античитов или разгона памяти).",
            [
                "Обновите античит проблемной игры (EasyAntiCheat, BattlEye, Vanguard).",
                "Проверьте стабильность таймингов оперативной памяти и напряжение SOC/VCCIO."
            ],
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/debugger/bug-check-0x139--kernel-security-check-failure",
            "Microsoft Bug Check 0x139",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("BSOD-MEMORY-MANAGEMENT", ErrorDomain.BlueScreen, "MEMORY_MANAGEMENT (0x0000001A)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "MEMORY_MANAGEMENT"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x0000001A")
            ],
            "Критическая ошибка менеджера памяти Windows. Свидетельствует о дефекте планки RAM, окислении контактов или повреждении файла подкачки.",
            [
                "Запустите тест памяти mdsched.exe.",
                "Протрите контакты модулей RAM спиртом или ластиком и установите их в рекомендованные слоты (A2/B2).",
                "Пересоздайте файл подкачки pagefile.sys на системном диске."
            ],
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/debugger/bug-check-0x1a--memory-management",
            "Microsoft Bug Check 0x1A",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("BSOD-CRITICAL-PROCESS-DIED", ErrorDomain.BlueScreen, "CRITICAL_PROCESS_DIED (0x000000EF)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "CRITICAL_PROCESS_DIED"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x000000EF")
            ],
            "Критический системный процесс Windows внезапно завершил работу (часто результат внезапной потери связи с системным NVMe/SSD).",
            [
                "Проверьте состояние системного диска в разделе 'Диски' VALNETEC.",
                "Убедитесь в надежности крепления M.2 SSD в слоте материнской платы.",
                "Проверьте температуру SSD (при перегреве контроллер NVMe может уходить в защиту)."
            ],
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/debugger/bug-check-0xef--critical-process-died",
            "Microsoft Bug Check 0xEF",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("BSOD-DRIVER-POWER-STATE", ErrorDomain.Driver, "DRIVER_POWER_STATE_FAILURE (0x0000009F)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "DRIVER_POWER_STATE_FAILURE"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x0000009F")
            ],
            "Драйвер устройства не ответил вовремя на команду изменения состояния питания (переход в спящий режим или пробуждение).",
            [
                "Обновите драйверы чипсета и Intel Management Engine / AMD Chipset Drivers.",
                "В электропитании Windows отключите 'Быстрый запуск' (Fast Startup)."
            ],
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/debugger/bug-check-0x9f--driver-power-state-failure",
            "Microsoft Bug Check 0x9F",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("BSOD-DPC-WATCHDOG", ErrorDomain.Driver, "DPC_WATCHDOG_VIOLATION (0x00000133)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "DPC_WATCHDOG_VIOLATION"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x00000133")
            ],
            "Сторожевой таймер DPC зафиксировал превышение допустимого времени работы прерывания (часто драйвер контроллера SSD storport.sys или Wi-Fi).",
            [
                "Обновите прошивку твердотельного накопителя SSD.",
                "Обновите драйвер контроллера SATA/NVMe (Standard NVM Express Controller).",
                "Обновите драйверы беспроводного адаптера Wi-Fi."
            ],
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/debugger/bug-check-0x133--dpc-watchdog-violation",
            "Microsoft Bug Check 0x133",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("BSOD-INACCESSIBLE-BOOT-DEVICE", ErrorDomain.Storage, "INACCESSIBLE_BOOT_DEVICE (0x0000007B)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "INACCESSIBLE_BOOT_DEVICE"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x0000007B")
            ],
            "Windows не смогла инициализировать доступ к системному накопителю при старте (неверный режим SATA/NVMe в BIOS или повреждение BCD).",
            [
                "Проверьте настройки контроллера дисков в BIOS/UEFI (AHCI / RAID / VMD).",
                "Запустите автоматическое восстановление при загрузке с установочной флешки Windows."
            ],
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/debugger/bug-check-0x7b--inaccessible-boot-device",
            "Microsoft Bug Check 0x7B",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("BSOD-DRIVER-IRQL", ErrorDomain.Driver, "DRIVER_IRQL_NOT_LESS_OR_EQUAL (0x000000D1)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "DRIVER_IRQL_NOT_LESS_OR_EQUAL"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x000000D1")
            ],
            "Драйвер попытался обратиться к выгружаемой памяти при слишком высоком уровне IRQL.",
            [
                "Запишите имя сбойного .sys файла из сообщения об ошибке.",
                "Переустановите или откатите указанный драйвер."
            ],
            "https://learn.microsoft.com/en-us/windows-hardware/drivers/debugger/bug-check-0xd1--driver-irql-not-less-or-equal",
            "Microsoft Bug Check 0xD1",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("APP-ACCESS-VIOLATION", ErrorDomain.ApplicationRuntime, "Нарушение прав доступа к памяти (0xC0000005)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0xc0000005"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "c0000005"),
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "STATUS_ACCESS_VIOLATION")
            ],
            "Код STATUS_ACCESS_VIOLATION: программа попыталась прочитать или записать данные по недопустимому адресу памяти. Самый распространенный сбой игр.",
            [
                "Отключите сторонние оверлеи (Discord, RivaTuner, GeForce Experience, Steam Overlay).",
                "Проверьте целостность файлов игры в лаунчере.",
                "Сбросьте разгон оперативной памяти XMP для теста."
            ],
            "https://learn.microsoft.com/en-us/openspecs/windows_protocols/ms-erref/596a1078-e883-4972-9bbc-49e60bebca55",
            "Microsoft Error Reference",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("APP-STATUS-INVALID-IMAGE", ErrorDomain.ApplicationRuntime, "Неверный формат исполняемого образа (0xC000007B)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0xc000007b"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "c000007b"),
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "STATUS_INVALID_IMAGE_FORMAT")
            ],
            "Код STATUS_INVALID_IMAGE_FORMAT: приложение 64-бит попыталось загрузить 32-битную DLL (или наоборот), либо файл DLL поврежден.",
            [
                "Установите официальный полный пакет Visual C++ Redistributable (ОБЯЗАТЕЛЬНО и x86, и x64).",
                "Установите DirectX End-User Runtimes.",
                "Не копируйте отдельные DLL из Интернета вручную в System32."
            ],
            "https://learn.microsoft.com/en-us/openspecs/windows_protocols/ms-erref/596a1078-e883-4972-9bbc-49e60bebca55",
            "Microsoft Error Reference",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("APP-DLL-INIT-FAILED", ErrorDomain.ApplicationRuntime, "Сбой инициализации библиотеки (0xC0000142)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0xc0000142"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "c0000142"),
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "STATUS_DLL_INIT_FAILED")
            ],
            "Код STATUS_DLL_INIT_FAILED: динамическая библиотека не смогла инициализироваться при старте процесса (конфликт инжектов, антивируса или античита).",
            [
                "Перезагрузите компьютер.",
                "Временно отключите программы с инжектом хуков (RivaTuner, сторонние твикеры).",
                "Проверьте целостность системных файлов: sfc /scannow."
            ],
            "https://learn.microsoft.com/en-us/openspecs/windows_protocols/ms-erref/596a1078-e883-4972-9bbc-49e60bebca55",
            "Microsoft Error Reference",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("APP-ILLEGAL-INSTRUCTION", ErrorDomain.ApplicationRuntime, "Недопустимая инструкция процессора (0xC000001D)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0xc000001d"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "c000001d"),
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "STATUS_ILLEGAL_INSTRUCTION")
            ],
            "Код STATUS_ILLEGAL_INSTRUCTION: игра или программа использует инструкции процессора (AVX, AVX2, FMA3, SSE4.2), которые не поддерживаются установленным CPU.",
            [
                "Сверьте системные требования игры с характеристиками вашего процессора.",
                "Обновите BIOS материнской платы (микрокоды CPU)."
            ],
            "https://learn.microsoft.com/en-us/openspecs/windows_protocols/ms-erref/596a1078-e883-4972-9bbc-49e60bebca55",
            "Microsoft Error Reference",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("APP-VC-RUNTIME", ErrorDomain.ApplicationRuntime, "Компонент среды выполнения Visual C++ (VCRUNTIME / MSVCP)",
            [new ErrorSignalDefinition(ErrorEvidenceKind.LibraryName, "VCRUNTIME/MSVCP/MSVCR DLL")],
            "Сообщение упоминает отсутствующую библиотеку Microsoft Visual C++ Redistributable (vcruntime140.dll, msvcp140.dll и др.).",
            [
                "Загрузите и установите официальный пакет 'Visual C++ Redistributable' с сайта Microsoft.",
                "ВАЖНО: установите обе версии: x86 (vc_redist.x86.exe) и x64 (vc_redist.x64.exe)."
            ],
            "https://learn.microsoft.com/en-us/cpp/windows/latest-supported-vc-redist",
            "Microsoft Visual C++ Redistributable",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("APP-LEGACY-DIRECTX", ErrorDomain.DirectX, "Зависимость старого DirectX (D3DX9 / D3D10 / XINPUT)",
            [new ErrorSignalDefinition(ErrorEvidenceKind.LibraryName, "D3DX/XINPUT/X3DAUDIO/D3DCOMPILER DLL")],
            "Игре требуются вспомогательные динамические библиотеки DirectX 9/10/11 (d3dx9_43.dll, xinput1_3.dll и др.), которые не входят в базовый состав Windows 10/11.",
            [
                "Загрузите и установите официальный DirectX End-User Runtimes (June 2010) с сайта Microsoft.",
                "Наличие DirectX 12 в системе не заменяет старые библиотеки DirectX 9/10/11."
            ],
            "https://www.microsoft.com/en-us/download/details.aspx?id=35",
            "Microsoft DirectX End-User Runtime",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("DXGI-DEVICE-LOST", ErrorDomain.Graphics, "Приложение потеряло графическое устройство (DXGI_ERROR_DEVICE_REMOVED)",
            [new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "DXGI_ERROR_DEVICE_REMOVED/HUNG/RESET")],
            "DirectX сообщает о сбросе или потере видеокарты из-за краша шейдера, перегрева, недостатка питания или сбоя драйвера.",
            [
                "Снизьте настройки графики в игре (качество текстур, трассировку лучей).",
                "Сбросьте разгон видеокарты в MSI Afterburner.",
                "Сверьте видеодрайвер с официальной поддержкой производителя."
            ],
            "https://learn.microsoft.com/en-us/windows/win32/direct3ddxgi/dxgi-error",
            "Microsoft DXGI errors",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("NVIDIA-NVLDDMKM-CRASH", ErrorDomain.Graphics, "Сбой драйвера NVIDIA nvlddmkm.sys (LiveKernelEvent 141 / 117)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "nvlddmkm.sys"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "LiveKernelEvent 141")
            ],
            "Служба диспетчера окон рабочего стола зафиксировала падение видеодрайвера NVIDIA (nvlddmkm.sys). Частые причины: нестабильный разгон GPU/VRAM, перегрев горячей точки (Hotspot) или конфликт версий драйвера.",
            [
                "Выполните чистую переустановку драйвера NVIDIA с помощью DDU (Display Driver Uninstaller) в Безопасном режиме.",
                "Сбросьте разгон ядра и памяти видеокарты в MSI Afterburner.",
                "Проверьте температуру GPU и Hotspot под нагрузкой в мониторинге VALNETEC."
            ],
            "https://knowledge.example/nvidia-driver-watch",
            "NVIDIA Driver Issues & Changelog",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("AMD-TIMEOUT-CRASH", ErrorDomain.Graphics, "Таймаут драйвера AMD Radeon (amdkmdag.sys / WattMan reset)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "amdkmdag.sys"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "AMD Driver Timeout")
            ],
            "Драйвер AMD Adrenalin сообщил о таймауте отклика GPU и сбросил профиль настройки Radeon Software (WattMan). Связано с нестабильностью напряжения, высокими частотами Boost или MPO (Multi-Plane Overlay).",
            [
                "Используйте AMD Cleanup Utility для полного удаления текущего драйвера перед установкой рекомендованной WHQL-версии.",
                "Отключите MPO (Multi-Plane Overlay) в Windows, если экран кратковременно моргает.",
                "Сбросьте настройки производительности Radeon Software на профиль 'По умолчанию'."
            ],
            "https://github.com/GPUOpen-Tools/radeon_gpu_detective",
            "AMD GPU Crash Analysis",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("INTEL-WIFI-CODE39", ErrorDomain.Driver, "Сбой адаптера Intel Wi-Fi / Bluetooth (AX200 / AX201 / AX211, Netwtw10.sys)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "Netwtw10.sys"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "Intel AX211 Code 39")
            ],
            "Драйвер беспроводного модуля Intel (AX200/AX201/AX211) заблокирован или поврежден (Code 39/Code 10). Часто вызвано конфликтом старых пакетов драйверов в Driver Store или несовпадением сертификатов подписи.",
            [
                "Загрузите официальный драйвер Wi-Fi с сайта Intel или производителя ноутбука.",
                "Удалите старые версии пакета Netwtw10 через Driver Store Explorer.",
                "Не отключайте проверку целостности памяти."
            ],
            "https://knowledge.example/intel-ax211-wifi-bt",
            "Intel AX211 Diagnostics Guide",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("MEDIATEK-WIFI-CODE10", ErrorDomain.Driver, "Отключение адаптера MediaTek Wi-Fi (MT7921 / MT7922 Code 10)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "MT7921"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "MT7922")
            ],
            "Сетевой адаптер MediaTek пропадает из системы или выдает 'Код 10' после выхода из спящего режима из-за некорректного управления питанием PCIe ASPM (Active State Power Management).",
            [
                "В Диспетчере устройств в свойствах адаптера MediaTek снимите галочку 'Разрешить отключение этого устройства для экономии энергии'.",
                "Обновите BIOS материнской платы (содержит обновления таблиц ACPI питания PCIe).",
                "Установите последнюю версию драйвера MediaTek WLAN от производителя."
            ],
            "https://knowledge.example/mt7921-wifi-bt-power",
            "MediaTek MT7921 Power Fix",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("APP-STACK-BUFFER-OVERRUN", ErrorDomain.ApplicationRuntime, "Переполнение буфера стека (0xC0000409 / STATUS_STACK_BUFFER_OVERRUN)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0xc0000409"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "c0000409"),
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "STATUS_STACK_BUFFER_OVERRUN")
            ],
            "Механизм защиты стека завершил процесс для предотвращения выполнения потенциально вредоносного или некорректного кода. Часто встречается в лаунчерах игр, античитах или при повреждении файлов игры.",
            [
                "Выполните проверку целостности файлов игры в Steam / Epic Games.",
                "Добавьте папку игры в исключения антивируса или временно отключите сторонние инжекторы (Cheat Engine, RivaTuner, ReShade).",
                "Обновите пакеты Visual C++ 2015-2022 x86 и x64."
            ],
            "https://learn.microsoft.com/en-us/openspecs/windows_protocols/ms-erref/596a1078-e883-4972-9bbc-49e60bebca55",
            "Microsoft Error Reference",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("WIN-UNSPECIFIED-ERROR", ErrorDomain.Installation, "Неопределенная ошибка операции (0x80004005 / E_FAIL)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "0x80004005"),
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "E_FAIL")
            ],
            "Универсальный код ошибки COM/Windows E_FAIL (Неопознанная ошибка). Часто возникает при сбоях архивации, виртуализации, доступа к сетевым ресурсам или повреждении системных библиотек.",
            [
                "Запустите восстановление системных файлов: DISM /Online /Cleanup-Image /RestoreHealth и sfc /scannow.",
                "Проверьте права доступа к папке, в которую выполняется запись.",
                "Перерегистрируйте системные библиотеки DLL (regsvr32) при сбое системных апплетов."
            ],
            "https://learn.microsoft.com/en-us/windows/win32/com/com-error-codes-1",
            "Microsoft COM Error Codes",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("GAME-ANTICHEAT-ERROR", ErrorDomain.ApplicationRuntime, "Сбой античита игры (EasyAntiCheat / BattlEye / Ошибка 30005)",
            [
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "EasyAntiCheat"),
                new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "BattlEye"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "30005"),
                new ErrorSignalDefinition(ErrorEvidenceKind.UserSuppliedErrorCode, "10011")
            ],
            "Служба античита игры заблокировала запуск из-за обнаружения сторонних модификаций, драйверов без цифровой подписи, блокировки фаерволом или повреждения службы.",
            [
                "Запустите EasyAntiCheat_Setup.exe в папке игры и выберите 'Восстановить' (Repair).",
                "Убедитесь, что в Windows включен 'Тестовый режим' (Test Mode): если он включен, отключите командой bcdedit /set testsigning off.",
                "Проверьте, что сторонний фаервол не блокирует сетевые запросы античита."
            ],
            "https://www.easy.ac/en-us/support/game/issues/errors/",
            "EasyAntiCheat Knowledge Base",
            ErrorKnowledgeStatus.Reviewed,
            "documentation"),
        Rule("BSOD-STOP-CODE", ErrorDomain.BlueScreen, "Код остановки Windows", [
            new ErrorSignalDefinition(ErrorEvidenceKind.ErrorName, "known_stop_code")
        ], "Код системной остановки требует событий и дампа памяти для определения причины.", [
            "Запишите Stop code и строку What failed, если она присутствует.",
            "Проверьте недавние изменения оборудования, драйверов и Windows.",
            "Для повторных сбоев используйте анализ дампа памяти."
        ], "https://support.microsoft.com/en-us/windows/resolving-blue-screen-errors-in-windows-60b01860-58f2-be66-7516-5c45a66ae3c6",
            "Microsoft Support · blue screen errors",
            ErrorKnowledgeStatus.Reviewed,
            "documentation")
    ];

    /// <summary>
    /// Builds every rule the same way apart from its content: Action is always ManualGuidanceOnly
    /// and Risk always Low, and the three source fields are packed into one ErrorProvenance. Status
    /// defaults to ExampleNotValidated and source type to documentation when a caller leaves them
    /// out.
    /// </summary>
    private static ErrorKnowledgeRule Rule(
        string id,
        ErrorDomain domain,
        string title,
        IReadOnlyList<ErrorSignalDefinition> signals,
        string diagnosis,
        IReadOnlyList<string> steps,
        string sourceUrl,
        string sourceTitle,
        ErrorKnowledgeStatus status = ErrorKnowledgeStatus.ExampleNotValidated,
        string sourceType = "documentation")
        => new()
        {
            Id = id,
            Domain = domain,
            Title = title,
            Signals = signals,
            Diagnosis = diagnosis,
            Steps = steps,
            Status = status,
            Action = ErrorGuidanceAction.ManualGuidanceOnly,
            Risk = ErrorRiskLevel.Low,
            Provenance = new ErrorProvenance(sourceUrl, sourceTitle, sourceType)
        };

    /// <summary>
    /// The prefix group before the code is optional and is not captured. It only lets the match
    /// start at phrases like "device manager", up to 120 characters earlier. The code itself has
    /// two accepted shapes: a bracketed "(Code 43)" / "(код 43)", or a keyword followed by an
    /// optional ':' or '='. Besides code and код, the keywords include ошибка and error, which take
    /// only a one- or two-digit number, as Device Manager codes are: "ошибка 43" counts, while an
    /// update or application "error 30005" does not. Only Match is used, so only the first hit
    /// counts. [1-9]\d* rejects zero and leading zeros: "Code 0" and "code 043" give nothing.
    /// Singleline lets the 120-character gap cross line breaks in pasted multi-line text.
    /// </summary>
    private static readonly Regex PnpProblem = new(
        @"(?:(?:this\s+device\s+cannot\s+start|диспетчер\s+устройств|код\s+устройства|device\s+manager).{0,120}?)?(?:\(\s*(?:code|код)\s*(?<code>[1-9]\d*)\s*\)|(?:\b(?:code|код)\s*[:=]?\s*|\b(?:code|код))(?<code>[1-9]\d*)\b|\b(?:ошибка|error)\s*[:=]?\s*(?<code>[1-9]\d?)\b)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Needs the word bugcheck or bugcheckcode standing alone, then within the next 80 characters,
    /// possibly across lines, the number 1001, either after an event-id label or on its own. Order
    /// matters: "BugCheck … Event ID: 1001" matches, "1001 BugCheck" does not, and "bugchecks"
    /// fails the word boundary. The lazy gap lets the nearest following 1001 end the match.
    /// </summary>
    private static readonly Regex BugCheck = new(
        @"\bbugcheck(?:code)?\b.{0,80}?(?:\b(?:event\s*id|идентификатор\s+события)\s*[:=]?\s*1001\b|\b1001\b)",
        RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);

    /// <summary>
    /// Turns one detector's evidence into a recommendation for one catalog rule. The catalog comes
    /// in as a parameter, and every call in Analyze passes Catalog.
    /// </summary>
    private static void Add(
        IReadOnlyList<ErrorKnowledgeRule> catalog,
        ICollection<ErrorRecommendation> target,
        string id,
        IReadOnlyList<ErrorEvidence> evidence)
    {
        // No evidence means the rule did not fire. An id already in target is skipped along with
        // its new evidence, so the first call that reports an id decides its evidence list.
        if (evidence.Count == 0 || target.Any(item => item.Id == id))
        {
            return;
        }

        // Single throws InvalidOperationException when Catalog has no rule or more than one rule
        // with this id. Because of the early return this only happens once the detector finds
        // evidence, so a mistyped id stays silent until matching input arrives. The headline
        // passed in is the first evidence item's MatchedText.
        target.Add(new(catalog.Single(item => item.Id == id), evidence[0].MatchedText, evidence));
    }

    /// <summary>
    /// Keeps the caller's token order and records each found token as both signal and matched text,
    /// so the evidence shows the token spelling, not the input's: 0X80070005 typed in capitals is
    /// reported as 0x80070005. Every token is tested on its own, so several spellings of one code
    /// can each add an entry.
    /// </summary>
    private static IReadOnlyList<ErrorEvidence> FindTokens(
        string text,
        ErrorEvidenceKind kind,
        params string[] tokens)
        => tokens
            .Where(token => ContainsToken(text, token))
            .Select(token => new ErrorEvidence(kind, token, token))
            .ToArray();

    /// <summary>
    /// Unlike FindTokens, records the input text as matched, one entry per non-overlapping match,
    /// under a fixed signal label. IgnoreCase with CultureInvariant lets the Cyrillic alternatives
    /// match in any case too. Singleline is not set here, and none of the patterns passed in
    /// depends on an unescaped dot.
    /// </summary>
    private static IReadOnlyList<ErrorEvidence> FindRegex(
        string text,
        ErrorEvidenceKind kind,
        string signal,
        string pattern)
        => Regex.Matches(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)
            .Select(match => new ErrorEvidence(kind, signal, match.Value))
            .ToArray();

    /// <summary>
    /// Runs the Device Manager pattern once and turns the first hit into a single entry whose
    /// signal is any_nonzero, the value on the generic PnP rule; Analyze hands this same entry to
    /// whichever PnP rule the digits select. Example: "Device Manager: Code 28, then Code 43"
    /// yields the matched text 28.
    /// </summary>
    private static IReadOnlyList<ErrorEvidence> FindPnpProblem(string text)
    {
        var match = PnpProblem.Match(text);
        // No hit gives an empty list, and Analyze then skips the whole PnP branch.
        if (!match.Success) return [];

        // All three code alternatives of the pattern capture into the same group name, and only
        // one of them takes part in a match, so Value holds that alternative's digits.
        var code = match.Groups["code"].Value;
        if (!string.IsNullOrWhiteSpace(code))
        {
            return [new ErrorEvidence(ErrorEvidenceKind.PnpProblemCode, "any_nonzero", code)];
        }

        return [];
    }

    /// <summary>
    /// Reports presence only: at most one entry, with a fixed matched text instead of the text
    /// found, so the headline for BSOD-BUGCHECK is always this label.
    /// </summary>
    private static IReadOnlyList<ErrorEvidence> FindBugCheck(string text)
        => BugCheck.IsMatch(text)
            ? [new ErrorEvidence(ErrorEvidenceKind.EventId, "1001", "BugCheck / Event ID 1001")]
            : [];

    /// <summary>
    /// Reports whether token appears in text as a standalone item: equal to the whole cleaned text,
    /// or bounded on both sides by anything except a letter, digit or underscore in any script,
    /// ignoring case. Tokens with a 0x prefix also match without it. For 0x80070005: "Code
    /// 0x80070005." and "(80070005)" match; 0x800700051, x80070005 and error_80070005 do not.
    /// </summary>
    private static bool ContainsToken(string text, string token)
    {
        // The whole input text with surrounding quotes and whitespace removed. Every check below
        // compares the token against this text.
        var cleanText = text.Trim('\'', '"', '`', '‘', '’', '“', '”', '«', '»', ' ', '\t', '\r', '\n');
        // Cheap whole-text comparison, tried before any pattern is built.
        if (string.Equals(cleanText, token, StringComparison.OrdinalIgnoreCase)) return true;

        // The pattern is built per call with the token escaped, so a dot in a .sys or .dll token
        // and the spaces in a multi-word token are matched literally. The lookarounds test only
        // the neighbouring characters, so they behave the same whether the token starts or ends
        // with a letter, a digit or a dot, where \b would depend on the token's own edge
        // characters.
        if (Regex.IsMatch(
            cleanText,
            $@"(?<![\p{{L}}\p{{N}}_]){Regex.Escape(token)}(?![\p{{L}}\p{{N}}_])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            return true;

        // Prefix-less fallback, only for tokens that start with 0x or 0X and have something after
        // it, so the stripped form is never empty.
        if (token.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && token.Length > 2)
        {
            // Only the two prefix characters go; the rest keeps its case, which does not matter
            // because both checks below ignore case.
            var hexWithoutPrefix = token.Substring(2);
            if (string.Equals(cleanText, hexWithoutPrefix, StringComparison.OrdinalIgnoreCase)) return true;
            // Same standalone rule as above, applied to the stripped form: for 0x116, "stop 116"
            // matches, but 1160 and x116 do not.
            if (Regex.IsMatch(
                cleanText,
                $@"(?<![\p{{L}}\p{{N}}_]){Regex.Escape(hexWithoutPrefix)}(?![\p{{L}}\p{{N}}_])",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return true;
        }

        // Neither the full token nor, for 0x tokens, the stripped form stands alone in the text.
        return false;
    }
}
