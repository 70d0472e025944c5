/*
 * Immutable experiment record linking a scenario and hypothesis to optional baseline and follow-up
 * passports, a list of changes, tolerated context differences and an optional evaluation.
 */
namespace Valnetec.Core.Models;

public sealed record PerformanceExperiment
{
	public Guid Id { get; init; } = Guid.NewGuid();

	public string Name { get; init; } = "";

	public string Hypothesis { get; init; } = "";

	public PerformanceScenarioKind Scenario { get; init; }

	/// <summary>
	/// CreatedAt and UpdatedAt each read the clock separately, so a fresh instance can show them a
	/// few ticks apart.
	/// </summary>
	public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;

	public DateTimeOffset UpdatedAt { get; init; } = DateTimeOffset.UtcNow;

	public ExperimentStatus Status { get; init; }

	public Guid? BaselinePassportId { get; init; }

	public Guid? FollowUpPassportId { get; init; }

	public Guid? RelatedActionOperationId { get; init; }

	public IReadOnlyList<ExperimentChange> Changes { get; init; } = [];

	public IReadOnlyList<ComparisonDimension> AllowedContextDifferences { get; init; } = [];

	public ExperimentEvaluation? Evaluation { get; init; }

	public IReadOnlyList<string> Notes { get; init; } = [];
}
