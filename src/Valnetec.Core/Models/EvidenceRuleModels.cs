/*
 * Records that describe an evidence rule and the outcome of checking it. A definition carries the
 * rule's metadata, its severity, the confidence to report on a match and its conditions.
 * Evaluation records pair a rule, or one of its conditions, with a state, the optional fact
 * involved and text for what was expected and observed.
 */
namespace Valnetec.Core.Models;

public sealed record EvidenceRuleDefinition
{
    public required string Id { get; init; }

    public int Version { get; init; } = 1;

    public required string Title { get; init; }

    public required string Description { get; init; }

    public required string Category { get; init; }

    public FindingSeverity Severity { get; init; } = FindingSeverity.Low;

    public FindingConfidence ConfidenceWhenMatched { get; init; } = FindingConfidence.Inferred;

    public required string Recommendation { get; init; }

    /// <summary>
    /// Defaults to an empty array, so code reading a rule built without conditions never sees null
    /// here.
    /// </summary>
    public IReadOnlyList<EvidenceRuleCondition> Conditions { get; init; } = Array.Empty<EvidenceRuleCondition>();
}

public sealed record EvidenceRuleConditionEvaluation
{
    public required EvidenceRuleCondition Condition { get; init; }

    public RuleConditionEvaluationState State { get; init; } = RuleConditionEvaluationState.Matched;

    public EvidenceFact? Fact { get; init; }

    public string Expected { get; init; } = string.Empty;

    public string Observed { get; init; } = string.Empty;

    public string Detail { get; init; } = string.Empty;
}

public sealed record EvidenceRuleEvaluation
{
    public required EvidenceRuleDefinition Rule { get; init; }

    public EvidenceRuleEvaluationState State { get; init; } = EvidenceRuleEvaluationState.Matched;

    /// <summary>
    /// Nullable, unlike the rule's ConfidenceWhenMatched, so an evaluation can report no confidence
    /// at all.
    /// </summary>
    public FindingConfidence? Confidence { get; init; }

    public IReadOnlyList<EvidenceRuleConditionEvaluation> Conditions { get; init; } = Array.Empty<EvidenceRuleConditionEvaluation>();

    public string Summary { get; init; } = string.Empty;
}
