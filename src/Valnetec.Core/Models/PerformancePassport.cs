/*
 * Immutable record of one captured performance scenario: its context, metrics, evidence,
 * limitations and an optional scan id.
 */
namespace Valnetec.Core.Models;

public sealed record PerformancePassport
{
    /// <summary>
    /// Id and CapturedAt default to a new Guid and the current UTC time; a with-expression copies
    /// both rather than regenerating them.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "";
    public string SchemaVersion { get; init; } = "1";
    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.UtcNow;
    public PerformanceScenarioKind Scenario { get; init; }
    public PerformancePassportContext Context { get; init; } = new();
    public IReadOnlyList<PerformanceMetric> Metrics { get; init; } = Array.Empty<PerformanceMetric>();
    public IReadOnlyList<PassportEvidence> Evidence { get; init; } = Array.Empty<PassportEvidence>();
    public IReadOnlyList<string> Limitations { get; init; } = Array.Empty<string>();
    public Guid? ScanId { get; init; }
}
