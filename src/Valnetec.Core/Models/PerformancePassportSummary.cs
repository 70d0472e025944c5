/*
 * Positional record listing a passport by id, capture time, name, scenario, target and metric
 * counts.
 */
namespace Valnetec.Core.Models;

public sealed record PerformancePassportSummary(
    Guid Id,
    DateTimeOffset CapturedAt,
    string Name,
    PerformanceScenarioKind Scenario,
    string TargetId,
    int MetricCount,
    int AvailableMetricCount);
