namespace Valnetec.Core.Models;

/// <summary>
/// Same three states as the evidence rule result, kept as a separate type for local error analysis.
/// </summary>
public enum RuleConditionEvaluationState
{
    /// <summary>The condition proved the exact validated rule.</summary>
    Matched,
    /// <summary>The condition is known not to apply.</summary>
    NotMatched,
    /// <summary>The condition cannot prove or reject the rule.</summary>
    Inconclusive
}
