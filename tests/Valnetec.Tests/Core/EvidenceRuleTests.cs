using Valnetec.Core.Models;
using Valnetec.Core.Performance;
using Valnetec.Core.Rules;

namespace Valnetec.Tests.Core;

public sealed class EvidenceRuleTests
{
    private static EvidenceRuleDefinition Rule(params EvidenceRuleCondition[] conditions) => new()
    {
        Id = "TEST-RULE-001",
        Title = "Проверочное правило",
        Description = "Правило для проверки движка.",
        Category = "Проверка",
        Recommendation = "Нет.",
        Conditions = conditions
    };

    private static EvidenceRuleCondition Condition(string key, EvidenceRuleOperator op, double? number = null, string text = "", bool required = true) =>
        new() { Id = key, Title = key, FactKey = key, Operator = op, NumericValue = number, TextValue = text, Required = required };

    private static EvidenceFact Fact(string key, double value, CollectorAvailability availability = CollectorAvailability.Available) =>
        EvidenceFact.Number(key, value, "", "test") with { Availability = availability };

    private static EvidenceRuleEvaluation One(EvidenceRuleDefinition rule, params EvidenceFact[] facts) =>
        Assert.Single(new EvidenceRuleEngine().Evaluate([rule], facts));

    [Fact]
    public void PassportWithMemoryPressureMatchesTheCatalogMemoryRule()
    {
        var report = CoreScans.Desktop(totalMemory: 16 * CoreScans.Gb, availableMemory: 800L * 1024 * 1024);
        var passport = new PerformancePassportBuilder().FromScanReport(report);
        var facts = PerformanceEvidenceFactFactory.FromPassport(passport);
        var engine = new EvidenceRuleEngine();

        var evaluations = engine.Evaluate(EvidenceRuleCatalog.CreateDefault(), facts);
        Assert.Equal(
            [("MEMORY-PRESSURE-EVIDENCE-001", EvidenceRuleEvaluationState.Matched), ("NETWORK-JITTER-EVIDENCE-001", EvidenceRuleEvaluationState.Inconclusive)],
            evaluations.Select(e => (e.Rule.Id, e.State)));

        var finding = Assert.Single(engine.EvaluateFindings(EvidenceRuleCatalog.CreateDefault(), facts));
        Assert.Equal(("MEMORY-PRESSURE-EVIDENCE-001", 1, FindingSeverity.Warning, FindingConfidence.Confirmed),
            (finding.Id, finding.RuleVersion, finding.Severity, finding.Confidence));
        Assert.Equal(["Использование RAM", "Доступная RAM"], finding.Evidence.Select(e => e.Name));
        Assert.Equal("838860800 bytes", finding.Evidence[1].Value);
        Assert.Equal("GlobalMemoryStatusEx.ullAvailPhys", finding.Evidence[1].Source);

        var versionZero = EvidenceRuleCatalog.CreateDefault()[0] with { Version = 0 };
        Assert.Throws<ArgumentException>(() => engine.Evaluate([versionZero], facts));
    }

    [Fact]
    public void RequiredConditionsDecideStateAndAContradictionBeatsMissingData()
    {
        var usage = Condition("memory.usage_percent", EvidenceRuleOperator.GreaterThanOrEqual, 90);
        var available = Condition("memory.available_bytes", EvidenceRuleOperator.LessThan, 1e9);

        Assert.Equal(EvidenceRuleEvaluationState.NotMatched,
            One(Rule(usage, available), Fact("memory.usage_percent", 70)).State);
        Assert.Equal(EvidenceRuleEvaluationState.Inconclusive,
            One(Rule(usage, available), Fact("memory.usage_percent", 95)).State);
        // A failing optional condition neither blocks the match nor appears in the finding.
        var matched = One(Rule(usage, available with { Required = false }), Fact("memory.usage_percent", 95), Fact("memory.available_bytes", 2e9));
        Assert.Equal((EvidenceRuleEvaluationState.Matched, FindingConfidence.Inferred), (matched.State, matched.Confidence));
        Assert.Single(new EvidenceRuleEngine().ToFinding(matched).Evidence);
        Assert.Throws<InvalidOperationException>(() => new EvidenceRuleEngine().ToFinding(One(Rule(usage), Fact("memory.usage_percent", 70))));
    }

    [Fact]
    public void PartialSourcesDuplicateKeysAndMissingNumbersAreInconclusive()
    {
        var rule = Rule(Condition("network.jitter_ms", EvidenceRuleOperator.GreaterThanOrEqual, 15));

        Assert.Equal(EvidenceRuleEvaluationState.Inconclusive, One(rule, Fact("network.jitter_ms", 40, CollectorAvailability.Partial)).State);
        Assert.Equal(EvidenceRuleEvaluationState.Inconclusive, One(rule, Fact("network.jitter_ms", 40), Fact("Network.Jitter_MS", 3)).State);
        Assert.Equal(EvidenceRuleEvaluationState.Inconclusive, One(rule, EvidenceFact.Text("network.jitter_ms", "высокий", "test")).State);
        Assert.Equal(EvidenceRuleEvaluationState.Matched, One(rule, Fact("NETWORK.JITTER_MS", 15)).State);
    }

    [Fact]
    public void TextConditionsCompareTrimmedTextAndNeedTextOnBothSides()
    {
        var equals = Rule(Condition("network.adapter_type", EvidenceRuleOperator.Equals, text: "Ethernet"));
        var notEquals = Rule(Condition("network.adapter_type", EvidenceRuleOperator.NotEquals, text: "Ethernet"));

        Assert.Equal(EvidenceRuleEvaluationState.Matched, One(equals, EvidenceFact.Text("network.adapter_type", " ethernet ", "NetworkInterface")).State);
        Assert.Equal(EvidenceRuleEvaluationState.Matched, One(notEquals, EvidenceFact.Text("network.adapter_type", "Wireless80211", "NetworkInterface")).State);
        // A numeric fact carries no text, so a text condition cannot be decided on it.
        Assert.Equal(EvidenceRuleEvaluationState.Inconclusive, One(notEquals, Fact("network.adapter_type", 6)).State);
        Assert.Equal(EvidenceRuleEvaluationState.Inconclusive,
            One(Rule(Condition("gpu.driver_version", EvidenceRuleOperator.Exists)), EvidenceFact.Text("gpu.driver_version", "  ", "WMI")).State);
        Assert.Throws<ArgumentException>(() => One(Rule(Condition("network.adapter_type", EvidenceRuleOperator.Equals))));
    }

    [Fact]
    public void MalformedRulesAreRefused()
    {
        var good = Condition("cpu.usage", EvidenceRuleOperator.GreaterThan, 90);
        Assert.Throws<ArgumentException>(() => One(Rule()));
        Assert.Throws<ArgumentException>(() => One(Rule(good with { Required = false })));
        Assert.Throws<ArgumentException>(() => One(Rule(good with { NumericValue = null })));
        Assert.Throws<ArgumentException>(() => One(Rule(good with { FactKey = " " })));
        Assert.Throws<ArgumentException>(() => One(Rule(good) with { Title = "" }));
    }
}
