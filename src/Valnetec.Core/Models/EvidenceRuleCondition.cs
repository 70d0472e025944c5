/*
 * Immutable condition comparing one named fact against a numeric or text value using an operator.
 */
namespace Valnetec.Core.Models;

public sealed record EvidenceRuleCondition
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string FactKey { get; init; } = "";
    public EvidenceRuleOperator Operator { get; init; }
    public double? NumericValue { get; init; }
    public string TextValue { get; init; } = "";
    /// <summary>
    /// Required unless explicitly initialized to false.
    /// </summary>
    public bool Required { get; init; } = true;
}
