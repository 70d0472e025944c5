/*
 * Checks LocalErrorAnalysisService, which matches pasted or OCR-read error text against a local
 * catalog of rules and returns recommendations in catalog order. It also covers code suggestions
 * for partial input and the catalog copy the service hands out. The tests pin the messages for
 * empty and unknown input, how a token must stand apart from the text around it, and how pattern
 * rules read device-manager codes, DLL names, event text and free-space percentages.
 */
using Valnetec.Core.ErrorAnalysis;
using Valnetec.Core.Models;
using Valnetec.Core.Services;

namespace Valnetec.Tests.Core;

public sealed class LocalErrorAnalysisTests
{
    /// <summary>
    /// One instance, used through the interface, serves every test here. The Shared static instance
    /// is exercised separately.
    /// </summary>
    private static readonly ILocalErrorAnalysisService Analyzer = new LocalErrorAnalysisService();

    /// <summary>
    /// Returns the rule ids of the recommendations in the order the service produced them.
    /// </summary>
    private static IReadOnlyList<string> Ids(string text) => Analyzer.Analyze(text).Recommendations.Select(r => r.Id).ToArray();

    [Fact]
    public void PastedErrorsGetTheirGuidanceInCatalogOrder()
    {
        // A code on its own yields one recommendation. Its Code is the token as matched, and its
        // Domain is WindowsUpdate.
        var update = Analyzer.Analyze("0x80070005");
        var recommendation = Assert.Single(update.Recommendations);
        Assert.Equal(("WIN-UPDATE-ACCESS-DENIED", "0x80070005", ErrorDomain.WindowsUpdate), (recommendation.Id, recommendation.Code, recommendation.Domain));
        Assert.StartsWith("Совпадения показывают", update.Detail);

        // Two codes in one text give two recommendations in catalog order. The input origin passed
        // in is carried through to the result.
        var tdr = LocalErrorAnalysisService.Shared.Analyze("VIDEO_TDR_FAILURE nvlddmkm.sys", ErrorAnalysisInputOrigin.LocalScreenshotOcr);
        Assert.Equal(["BSOD-VIDEO-TDR", "NVIDIA-NVLDDMKM-CRASH"], tdr.Recommendations.Select(r => r.Id));
        Assert.Equal(["VIDEO_TDR_FAILURE", "nvlddmkm.sys"], tdr.Recommendations.Select(r => r.Code));
        Assert.Equal(ErrorAnalysisInputOrigin.LocalScreenshotOcr, tdr.InputOrigin);

        // Whitespace and line breaks alone count as empty input: no recommendations, and a prompt
        // asking for a code or error text.
        var empty = Analyzer.Analyze("  \r\n ");
        Assert.Equal("Введите код или текст ошибки. Текст анализируется только локально и не выполняется как команда.", empty.Detail);
        Assert.Empty(empty.Recommendations);

        var unknown = Analyzer.Analyze("Игра закрылась без сообщения");
        Assert.Empty(unknown.Recommendations);
        Assert.StartsWith("В локальном справочнике совпадений нет.", unknown.Detail);
    }

    [Fact]
    public void SuggestionsRankCodePrefixesFirstAndTheCatalogIsACopy()
    {
        // The five codes starting with "0x8007" come back in catalog order.
        Assert.Equal(["0x80070005", "0x80070002", "0x80070070", "0x80070422", "0x80073712"], Analyzer.GetSuggestions("0x8007").Select(s => s.Code));
        // " code " is trimmed and matched without regard to case. Codes that start with it come
        // first, and "Intel AX211", which does not start with it, comes last.
        Assert.Equal(["Code 43", "Code 10", "Code 28", "Code 39", "Intel AX211"], Analyzer.GetSuggestions(" code ").Select(s => s.Code));
        // An empty query with a limit of 3 returns the first three catalog codes.
        Assert.Equal(["0x80070005", "0x80070002", "Code 43"], Analyzer.GetSuggestions("", 3).Select(s => s.Code));
        // A limit of 0 returns nothing, even when there are matches.
        Assert.Empty(Analyzer.GetSuggestions("0x8007", 0));

        var catalog = Analyzer.GetKnowledgeCatalog();
        // The catalog holds 47 rules.
        Assert.Equal(47, catalog.Count);
        ((ErrorKnowledgeRule[])catalog)[0] = catalog[1];
        Assert.Equal("WIN-UPDATE-ACCESS-DENIED", Analyzer.GetKnowledgeCatalog()[0].Id);
    }

    [Fact]
    public void DeviceManagerCodesPickTheirOwnRuleOrTheGenericOne()
    {
        // The Russian "Код 43" is recognised, and the Code reported is just the number.
        var code43 = Assert.Single(Analyzer.Analyze("Диспетчер устройств: устройство остановлено. (Код 43)").Recommendations);
        Assert.Equal(("PNP-CODE-43", "43"), (code43.Id, code43.Code));
        Assert.Equal(["PNP-CODE-28"], Ids("Для устройства не установлены драйверы. (Code 28)"));
        // Code 31 has no rule of its own, so the generic device-problem rule answers.
        Assert.Equal(["PNP-DEVICE-PROBLEM"], Ids("This device cannot start. Code 31"));
        // Code 0 raises no rule at all.
        Assert.Empty(Ids("Code 0"));
    }

    [Fact]
    public void TokensMustStandAloneButMayComeQuotedOrWithoutTheirHexPrefix()
    {
        // An extra trailing digit makes the token a different one, so nothing matches.
        Assert.Empty(Ids("0x800700051"));
        // Surrounding quotes and the trailing period are stripped before the code is matched.
        Assert.Equal(["WIN-UPDATE-ACCESS-DENIED"], Ids("«\"Ошибка обновления: 0x80070005.\"»"));
        // A stop code given without its 0x prefix still matches.
        Assert.Equal(["BSOD-MEMORY-MANAGEMENT"], Ids("1A"));
        // The longer stop code must not also raise the shorter IRQL rule it contains.
        Assert.Equal(["BSOD-DRIVER-IRQL"], Ids("DRIVER_IRQL_NOT_LESS_OR_EQUAL"));
        // A lowercase hex code is matched.
        Assert.Equal(["APP-ACCESS-VIOLATION"], Ids("Exception code: 0xc0000005"));
    }

    [Fact]
    public void PatternRulesReadLibrariesEventsAndFreeSpaceWithBugcheckLast()
    {
        // The DLL name is found inside a longer sentence, and the file name becomes the Code.
        var dll = Assert.Single(Analyzer.Analyze("The code execution cannot proceed because VCRUNTIME140_1.dll was not found.").Recommendations);
        Assert.Equal(("APP-VC-RUNTIME", "VCRUNTIME140_1.dll"), (dll.Id, dll.Code));

        // Three pattern rules fire on one text and are listed in catalog order.
        Assert.Equal(["NVIDIA-NVLDDMKM-CRASH", "GPU-TDR-EVENT", "DISK-LOW-FREE-SPACE"], Ids("Source: Display. Display driver nvlddmkm stopped responding. Free space is below 10% on C:"));
        Assert.DoesNotContain("DISK-LOW-FREE-SPACE", Ids("free space below 9%"));

        // The specific stop-code rule comes first, and the generic bugcheck rule comes last.
        var bugcheck = Analyzer.Analyze("The computer has rebooted from a bugcheck. The bugcheck was: 0x00000133. Event ID 1001");
        Assert.Equal(["BSOD-DPC-WATCHDOG", "BSOD-BUGCHECK"], bugcheck.Recommendations.Select(r => r.Id));
        // The event id alone, without the bugcheck sentence, raises nothing.
        Assert.Empty(Ids("Event ID 1001 before any bugcheck word"));
    }
}
