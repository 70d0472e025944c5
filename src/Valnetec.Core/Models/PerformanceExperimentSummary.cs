/*
 * Compact list row for an experiment, carrying its status and an optional outcome.
 */
namespace Valnetec.Core.Models;

public sealed record PerformanceExperimentSummary(
	Guid Id,
	DateTimeOffset UpdatedAt,
	string Name,
	PerformanceScenarioKind Scenario,
	ExperimentStatus Status,
	ExperimentOutcome? Outcome);
