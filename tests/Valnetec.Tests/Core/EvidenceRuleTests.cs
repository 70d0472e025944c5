/*
 * Checks how EvidenceRuleEngine turns a rule's conditions and a set of facts into Matched,
 * NotMatched or Inconclusive. It does this both for the default catalog, fed by a passport built
 * from a scan, and for hand-made one-rule definitions. The helpers build those rules and numeric
 * facts, and State runs the engine on them. The tests also pin which rule definitions the engine
 * rejects with ArgumentException, and when ToFinding refuses an evaluation.
 */
using Valnetec.Core.Models;
using Valnetec.Core.Performance;
using Valnetec.Core.Rules;
using static Valnetec.Core.Models.EvidenceRuleEvaluationState;
using static Valnetec.Core.Models.EvidenceRuleOperator;

namespace Valnetec.Tests.Core;

public sealed class EvidenceRuleTests
{
    /// <summary>
    /// Fixed id TEST-001 with empty descriptive fields, so only the conditions differ between
    /// tests.
    /// </summary>
    private static EvidenceRuleDefinition Rule(params EvidenceRuleCondition[] conditions) =>
        new() { Id = "TEST-001", Title = "Проверка", Description = "", Category = "", Recommendation = "", Conditions = conditions };

    /// <summary>
    /// Uses the key as the id, the title and the fact key. The number and text default to absent
    /// and empty, so each test chooses which kind of value the condition compares.
    /// </summary>
    private static EvidenceRuleCondition Condition(string key, EvidenceRuleOperator op, double? number = null, string text = "") =>
        new() { Id = key, Title = key, FactKey = key, Operator = op, NumericValue = number, TextValue = text };

    /// <summary>
    /// A numeric fact from source "test". The with expression overrides its availability so a test
    /// can mark it Partial or Unavailable.
    /// </summary>
    private static EvidenceFact Fact(string key, double value, CollectorAvailability availability = CollectorAvailability.Available) =>
        EvidenceFact.Number(key, value, "", "test") with { Availability = availability };

    /// <summary>
    /// Assert.Single fails the test unless the engine returns exactly one evaluation for the one
    /// rule passed in.
    /// </summary>
    private static EvidenceRuleEvaluationState State(EvidenceRuleDefinition rule, params EvidenceFact[] facts) =>
        Assert.Single(new EvidenceRuleEngine().Evaluate([rule], facts)).State;

    [Fact]
    public void PassportWithMemoryPressureMatchesTheCatalogMemoryRule()
    {
        // 16 GiB total with 800 * 1024 * 1024 = 838860800 bytes available. That is the byte count
        // the finding's evidence shows below.
        var report = CoreScans.Desktop(totalMemory: 16 * CoreScans.Gb, availableMemory: 800L * 1024 * 1024);
        // The facts come through the same path as a real scan: report, then passport, then
        // evidence facts.
        var facts = PerformanceEvidenceFactFactory.FromPassport(new PerformancePassportBuilder().FromScanReport(report));
        var engine = new EvidenceRuleEngine();

        var evaluations = engine.Evaluate(EvidenceRuleCatalog.CreateDefault(), facts);
        // Two evaluations are expected, in catalog order: the first rule matches, the second stays
        // Inconclusive.
        Assert.Equal([Matched, Inconclusive], evaluations.Select(e => e.State));

        // Only one finding comes back, so the Inconclusive evaluation produces no finding.
        var finding = Assert.Single(engine.EvaluateFindings(EvidenceRuleCatalog.CreateDefault(), facts));
        Assert.Equal(("MEMORY-PRESSURE-EVIDENCE-001", 1, FindingSeverity.Warning, FindingConfidence.Confirmed),
            (finding.Id, finding.RuleVersion, finding.Severity, finding.Confidence));
        // Evidence[1], the second item, carries the available RAM as raw bytes together with its
        // source field name.
        Assert.Equal(new EvidenceItem("Доступная RAM", "838860800 bytes", "GlobalMemoryStatusEx.ullAvailPhys"), finding.Evidence[1]);
        // An unavailable collector leaves its facts without a value: they read as unmeasured.
        var noRam = PerformanceEvidenceFactFactory.FromPassport(new PerformancePassportBuilder().FromScanReport(
            CoreScans.Desktop(collectors: [new("ram", "Память", CollectorAvailability.Unavailable, "")])));
        // With the ram collector Unavailable, every condition of the first catalog rule reports
        // its observed value as "Не измерено".
        Assert.All(engine.Evaluate(EvidenceRuleCatalog.CreateDefault(), noRam)[0].Conditions, c => Assert.Equal("Не измерено", c.Observed));

        // A catalog rule copied with Version 0 is refused before anything is evaluated.
        Assert.Throws<ArgumentException>(() => engine.Evaluate([EvidenceRuleCatalog.CreateDefault()[0] with { Version = 0 }], facts));
        var good = Condition("cpu.usage", GreaterThan, 90);
        // A rule whose only condition is optional is refused.
        Assert.Throws<ArgumentException>(() => State(Rule(good with { Required = false })));
        // A numeric comparison with no NumericValue is refused.
        Assert.Throws<ArgumentException>(() => State(Rule(good with { NumericValue = null })));
    }

    [Fact]
    public void RequiredConditionsDecideStateAndOnlyOneAvailableFactCanDecideACondition()
    {
        // Both conditions are required by default. A rule built from these two needs both facts to
        // be decided.
        var usage = Condition("memory.usage_percent", GreaterThanOrEqual, 90);
        var available = Condition("memory.available_bytes", LessThan, 1e9);

        // A contradiction wins over missing data.
        Assert.Equal(NotMatched, State(Rule(usage, available), Fact("memory.usage_percent", 70)));
        // The first condition holds, but with no memory.available_bytes fact the rule cannot
        // match, so it stays Inconclusive.
        Assert.Equal(Inconclusive, State(Rule(usage, available), Fact("memory.usage_percent", 95)));
        // A fact whose availability is Partial does not decide the condition, even though its
        // value of 95 would satisfy it.
        Assert.Equal(Inconclusive, State(Rule(usage), Fact("memory.usage_percent", 95, CollectorAvailability.Partial)));
        // A second fact whose key differs only in letter case counts for the same key. With two
        // facts, neither decides the condition.
        Assert.Equal(Inconclusive, State(Rule(usage), Fact("memory.usage_percent", 95), Fact("Memory.Usage_Percent", 40)));
        // A text fact cannot decide a numeric condition.
        Assert.Equal(Inconclusive, State(Rule(usage), EvidenceFact.Text("memory.usage_percent", "высокое", "test")));

        // A failing optional condition neither blocks the match nor shows up as evidence.
        var optional = Assert.Single(new EvidenceRuleEngine().Evaluate([Rule(usage, available with { Required = false })],
            [Fact("memory.usage_percent", 95), Fact("memory.available_bytes", 2e9)]));
        // The optional condition fails because 2e9 is not below 1e9. The rule still matches, but
        // its confidence is Inferred rather than Confirmed.
        Assert.Equal((Matched, FindingConfidence.Inferred), (optional.State, optional.Confidence));
        // The finding's evidence holds only the one satisfied required condition.
        Assert.Single(new EvidenceRuleEngine().ToFinding(optional).Evidence);
        // ToFinding refuses an evaluation that did not match and carries no confidence.
        Assert.Throws<InvalidOperationException>(() => new EvidenceRuleEngine().ToFinding(optional with { State = NotMatched, Confidence = null }));
    }

    [Fact]
    public void TextConditionsCompareTrimmedTextAndNeedTextOnBothSides()
    {
        // The operator is written in full because a bare Equals inside the class resolves to the
        // inherited object.Equals method, not to the statically imported enum member.
        var equals = Rule(Condition("network.adapter_type", EvidenceRuleOperator.Equals, text: "Ethernet"));
        var notEquals = Rule(Condition("network.adapter_type", NotEquals, text: "Ethernet"));

        // " ethernet " matches "Ethernet", so text is compared after trimming and without regard
        // to letter case.
        Assert.Equal(Matched, State(equals, EvidenceFact.Text("network.adapter_type", " ethernet ", "NetworkInterface")));
        Assert.Equal(Matched, State(notEquals, EvidenceFact.Text("network.adapter_type", "Wireless80211", "NetworkInterface")));
        // A numeric fact carries no text, so a text condition cannot be decided on it.
        Assert.Equal(Inconclusive, State(notEquals, Fact("network.adapter_type", 6)));
        // Exists on whitespace-only text stays Inconclusive: blank text counts as no value.
        Assert.Equal(Inconclusive, State(Rule(Condition("gpu.driver", Exists)), EvidenceFact.Text("gpu.driver", " ", "WMI")));
        // A text comparison with an empty TextValue is refused.
        Assert.Throws<ArgumentException>(() => State(Rule(Condition("network.adapter_type", EvidenceRuleOperator.Equals))));
    }
}
