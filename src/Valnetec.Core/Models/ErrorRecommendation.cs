using System.Collections.Generic;
using System.Linq;

namespace Valnetec.Core.Models;

/// <summary>
/// Versioned bundled guidance matched locally from non-secret problem evidence.
/// </summary>
public sealed record ErrorRecommendation(
    ErrorKnowledgeRule Rule,
    string Code,
    IReadOnlyList<ErrorEvidence> Evidence)
{
    /// <summary>
    /// Explicit init properties let a with-copy replace Rule, Code or Evidence; the members below
    /// always read the current Rule, so they follow that copy.
    /// </summary>
    public ErrorKnowledgeRule Rule { get; init; } = Rule;
    public string Code { get; init; } = Code;
    public IReadOnlyList<ErrorEvidence> Evidence { get; init; } = Evidence;

    /// <summary>
    /// These mirror Rule on each read and are never stored, so they cannot drift from it.
    /// </summary>
    public string Id => Rule.Id;
    public ErrorDomain Domain => Rule.Domain;
    public string Title => Rule.Title;
    public string Explanation => Rule.Diagnosis;
    public IReadOnlyList<string> Steps => Rule.Steps;
    public ErrorKnowledgeStatus Status => Rule.Status;
    public ErrorGuidanceAction Action => Rule.Action;
    public ErrorRiskLevel Risk => Rule.Risk;
    public ErrorProvenance Provenance => Rule.Provenance;
    public string SourceUrl => Rule.Provenance.SourceUrl;
    public string StatusCode => Rule.StatusCode;
    public string ActionCode => Rule.ActionCode;
    public string RiskCode => Rule.RiskCode;
}

/// <summary>Everything Valnetec observed in this install and every known rule matched from that evidence.</summary>
public sealed record ErrorAnalysisResult
{
    public ErrorAnalysisInputOrigin InputOrigin { get; init; }
    public string Detail { get; init; } = "";
    public IReadOnlyList<ErrorEvidence> ObservedEvidence { get; init; } = System.Array.Empty<ErrorEvidence>();

    /// <summary>Every bundled rule matched from the observed evidence; empty means no recognized guidance.</summary>
    public IReadOnlyList<ErrorRecommendation> Recommendations { get; init; } =
        System.Array.Empty<ErrorRecommendation>();

    /// <summary>
    /// True once any rule matched; the empty default reads as false.
    /// </summary>
    public bool HasRecognizedGuidance => Recommendations.Count > 0;
}
