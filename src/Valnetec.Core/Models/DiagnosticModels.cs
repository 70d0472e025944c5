/*
 * Immutable records describing scan summaries and error-knowledge rules, where each rule pairs
 * signal definitions (a kind and a value) with a diagnosis, ordered steps, provenance and
 * enum-valued status, action and risk. The rule also exposes those enums as lowercase snake_case
 * codes, and ErrorEvidence records which signal matched which text.
 */
namespace Valnetec.Core.Models;

public sealed record ScanSummary(
    Guid Id,
    DateTimeOffset CompletedAt,
    int FindingCount,
    int ConfirmedProblemCount);

public sealed record ErrorSignalDefinition(
    ErrorEvidenceKind Kind,
    string Value);

public sealed record ErrorEvidence(
    ErrorEvidenceKind Kind,
    string Signal,
    string MatchedText);

/// <summary>
/// SourceType defaults to "documentation" when the caller omits it.
/// </summary>
public sealed record ErrorProvenance(
    string SourceUrl,
    string SourceTitle,
    string SourceType = "documentation");

public sealed record ErrorKnowledgeRule
{
    public required string Id { get; init; }

    public required ErrorDomain Domain { get; init; }

    public required string Title { get; init; }

    public required IReadOnlyList<ErrorSignalDefinition> Signals { get; init; }

    public required string Diagnosis { get; init; }

    public required IReadOnlyList<string> Steps { get; init; }

    /// <summary>
    /// Status, Action and Risk are not required, so an unset one holds its enum's default value.
    /// </summary>
    public ErrorKnowledgeStatus Status { get; init; }

    public ErrorGuidanceAction Action { get; init; }

    public ErrorRiskLevel Risk { get; init; }

    public required ErrorProvenance Provenance { get; init; }

    /// <summary>
    /// Any Domain value not listed, such as an out-of-range cast integer, maps to "unknown".
    /// </summary>
    public string CategoryCode => Domain switch
    {
        ErrorDomain.WindowsUpdate => "windows_update",
        ErrorDomain.Installation => "installation",
        ErrorDomain.Storage => "storage",
        ErrorDomain.ApplicationRuntime => "application_runtime",
        ErrorDomain.DirectX => "directx",
        ErrorDomain.Graphics => "gpu",
        ErrorDomain.Driver => "driver",
        ErrorDomain.Hardware => "hardware",
        ErrorDomain.BlueScreen => "bsod",
        ErrorDomain.Device => "device",
        _ => "unknown",
    };

    /// <summary>
    /// An unlisted status falls back to the same code as ExampleNotValidated.
    /// </summary>
    public string StatusCode => Status switch
    {
        ErrorKnowledgeStatus.ExampleNotValidated => "example_not_validated",
        ErrorKnowledgeStatus.Reviewed => "reviewed",
        ErrorKnowledgeStatus.Tested => "tested",
        _ => "example_not_validated",
    };

    /// <summary>
    /// An unlisted action falls back to the manual-guidance code.
    /// </summary>
    public string ActionCode => Action switch
    {
        ErrorGuidanceAction.ManualGuidanceOnly => "manual_guidance_only",
        ErrorGuidanceAction.ReadOnlyCheck => "read_only_check",
        ErrorGuidanceAction.ApprovedReversibleAction => "approved_reversible_action",
        _ => "manual_guidance_only",
    };

    /// <summary>
    /// An unlisted risk is reported as "low".
    /// </summary>
    public string RiskCode => Risk switch
    {
        ErrorRiskLevel.Low => "low",
        ErrorRiskLevel.Medium => "medium",
        ErrorRiskLevel.High => "high",
        _ => "low",
    };
}
