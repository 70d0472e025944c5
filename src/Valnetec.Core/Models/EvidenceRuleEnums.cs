/*
 * Result states and comparison operators for evidence rules.
 */
namespace Valnetec.Core.Models;

/// <summary>
/// Inconclusive means neither matched nor ruled out.
/// </summary>
public enum EvidenceRuleEvaluationState { Matched, NotMatched, Inconclusive }
public enum EvidenceRuleOperator { Exists, Equals, NotEquals, GreaterThan, GreaterThanOrEqual, LessThan, LessThanOrEqual }
