/*
 * Evaluates evidence rules against facts and returns either per-rule evaluations or findings.
 */
using Valnetec.Core.Models;

namespace Valnetec.Core.Services;

public interface IEvidenceRuleEngine
{
    IReadOnlyList<EvidenceRuleEvaluation> Evaluate(IReadOnlyList<EvidenceRuleDefinition> rules, IReadOnlyList<EvidenceFact> facts);

    IReadOnlyList<Finding> EvaluateFindings(
        IReadOnlyList<EvidenceRuleDefinition> rules,
        IReadOnlyList<EvidenceFact> facts);
}
