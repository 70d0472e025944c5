using Valnetec.Core.Models;
using Valnetec.Core.Performance;
using Valnetec.Core.Services;

namespace Valnetec.Tests.Core;

public sealed class ExperimentCenterTests
{
    private static readonly ExperimentChange[] Changes = [new() { Id = "nvidia-driver", Title = "Обновлён драйвер NVIDIA до 566.36" }];

    private static PerformanceMetric Metric(string id, PerformanceMetricKind kind, double value) => new()
    {
        Id = id, Name = id, Kind = kind, Value = value, Unit = "ms", Direction = PerformanceMetricDirection.LowerIsBetter,
        Availability = CollectorAvailability.Available, Source = "Stopwatch", MinimumMeaningfulChangePercent = 5
    };

    private static PerformancePassport Run(params PerformanceMetric[] metrics) => new()
    {
        Scenario = PerformanceScenarioKind.Launch,
        Context = PerformancePassportBuilder.CreateContext(CoreScans.Desktop()) with { WorkloadId = "game-launch" },
        Metrics = metrics
    };

    private static PerformanceExperiment Evaluated(PerformancePassport baseline, PerformancePassport followUp, IReadOnlyList<ExperimentChange>? changes = null)
    {
        var center = new ExperimentCenter();
        var experiment = center.RecordBaseline(center.CreateDraft("Запуск игры", "Новый драйвер ускоряет запуск", PerformanceScenarioKind.Launch, changes ?? Changes), baseline);
        return center.Evaluate(center.RecordFollowUp(experiment, followUp), baseline, followUp);
    }

    [Fact]
    public void ExperimentRunsFromDraftThroughEvaluationToRollback()
    {
        var builder = new PerformancePassportBuilder();
        var baseline = builder.FromScanReport(CoreScans.Desktop(cpu: 40), name: "До обновления драйвера");
        var followUp = builder.FromScanReport(CoreScans.Desktop(cpu: 30), name: "После обновления драйвера");
        IExperimentCenter center = new ExperimentCenter();

        var draft = center.CreateDraft("  Драйвер NVIDIA  ", "Новый драйвер снижает загрузку CPU в простое", PerformanceScenarioKind.System,
            Changes, notes: ["Замер в простое", " ", "Замер в простое"]);
        var baselined = center.RecordBaseline(draft, baseline);
        var applied = center.MarkChangesApplied(baselined);
        var followed = center.RecordFollowUp(applied, followUp);
        var evaluated = center.Evaluate(followed, baseline, followUp);
        var rolledBack = center.MarkRolledBack(evaluated, "Вернули драйвер 560.94");

        Assert.Equal(("Драйвер NVIDIA", ExperimentStatus.Draft), (draft.Name, draft.Status));
        Assert.Equal(["Замер в простое"], draft.Notes);
        Assert.Equal((ExperimentStatus.BaselineCaptured, baseline.Id), (baselined.Status, baselined.BaselinePassportId));
        Assert.Equal(ExperimentStatus.ChangeApplied, applied.Status);
        Assert.Equal((ExperimentStatus.FollowUpCaptured, followUp.Id), (followed.Status, followed.FollowUpPassportId));
        Assert.Equal(ExperimentStatus.Evaluated, evaluated.Status);
        var evaluation = Assert.IsType<ExperimentEvaluation>(evaluated.Evaluation);
        Assert.Equal(PerformanceComparisonDisposition.Comparable, evaluation.Comparison.Disposition);
        Assert.Equal(MetricComparisonVerdict.Improved, evaluation.Comparison.Metrics.Single(m => m.MetricId == "cpu.usage").Verdict);
        // A scan passport holds no outcome metric, so an idle CPU drop alone does not prove the change helped.
        Assert.Equal(ExperimentOutcome.Inconclusive, evaluation.Outcome);
        Assert.Equal("Нет измеримой целевой метрики, поэтому польза оптимизации не подтверждена.", evaluation.Conclusion);
        Assert.Equal((ExperimentStatus.RolledBack, evaluation), (rolledBack.Status, rolledBack.Evaluation));
        Assert.Equal(["Замер в простое", "Вернули драйвер 560.94"], rolledBack.Notes);
        Assert.Equal(ExperimentStatus.Draft, draft.Status);

        Assert.Throws<ArgumentException>(() => center.CreateDraft("   ", "Гипотеза", PerformanceScenarioKind.System));
    }

    [Fact]
    public void OnlyOutcomeMetricsBeyondNoiseDecideTheOutcome()
    {
        var duration = Metric("launch.duration", PerformanceMetricKind.DurationMilliseconds, 8400);
        var memory = Metric("launch.peak_private", PerformanceMetricKind.PeakPrivateBytes, 2.1e9) with { Unit = "bytes", MinimumMeaningfulChangePercent = 0 };
        var cpu = Metric("cpu.usage", PerformanceMetricKind.CpuUsagePercent, 40) with { Unit = "%" };

        var supported = Evaluated(Run(duration, memory, cpu), Run(duration with { Value = 6900 }, memory, cpu with { Value = 70 }));
        Assert.Equal((ExperimentStatus.Evaluated, ExperimentOutcome.Supported), (supported.Status, supported.Evaluation!.Outcome));
        Assert.Equal(ExperimentOutcome.Rejected, Evaluated(Run(duration), Run(duration with { Value = 9600 })).Evaluation!.Outcome);
        var mixed = Evaluated(Run(duration, memory), Run(duration with { Value = 6900 }, memory with { Value = 2.6e9 })).Evaluation!;
        Assert.Equal(ExperimentOutcome.Inconclusive, mixed.Outcome);
        Assert.Equal("Метрики смешанные или находятся в пределах шума; пользу оптимизации нельзя подтвердить.", mixed.Conclusion);
        // Unchanged outcome metrics are noise, even with no noise band declared.
        Assert.Equal(ExperimentOutcome.Inconclusive, Evaluated(Run(duration, memory), Run(duration, memory)).Evaluation!.Outcome);
        Assert.Equal(ExperimentOutcome.Inconclusive, Evaluated(Run(duration), Run(duration with { Value = 6900 }), changes: []).Evaluation!.Outcome);

        var otherMachine = Run(duration with { Value = 6900 }) with
        {
            Context = PerformancePassportBuilder.CreateContext(CoreScans.Desktop(cpuName: "Intel Core i7-12700K")) with { WorkloadId = "game-launch" }
        };
        var invalid = Evaluated(Run(duration), otherMachine);
        Assert.Equal((ExperimentStatus.Invalidated, ExperimentOutcome.Invalid), (invalid.Status, invalid.Evaluation!.Outcome));
        Assert.Equal(ExperimentStatus.RolledBack, new ExperimentCenter().MarkRolledBack(invalid).Status);
    }

    [Fact]
    public void StepsOutOfOrderOrWithWrongPassportsAreRefused()
    {
        var center = new ExperimentCenter();
        var baseline = Run();
        var followUp = Run();
        Assert.Throws<ArgumentException>(() => center.CreateDraft("Запуск", " ", PerformanceScenarioKind.Launch));
        Assert.Throws<ArgumentException>(() => center.CreateDraft("Запуск", "Гипотеза", PerformanceScenarioKind.Launch,
            [new() { Id = "Cache", Title = "Очистка кэша шейдеров" }, new() { Id = " cache ", Title = "Повтор" }]));

        var draft = center.CreateDraft("Запуск", "Гипотеза", PerformanceScenarioKind.Launch);
        Assert.Throws<InvalidOperationException>(() => center.MarkRolledBack(draft));
        Assert.Throws<InvalidOperationException>(() => center.RecordFollowUp(draft, followUp));
        Assert.Throws<InvalidOperationException>(() => center.RecordBaseline(draft, baseline with { Scenario = PerformanceScenarioKind.Game }));
        Assert.Throws<ArgumentException>(() => center.RecordBaseline(draft, baseline with { Id = Guid.Empty }));

        var baselined = center.RecordBaseline(draft, baseline);
        Assert.Throws<InvalidOperationException>(() => center.MarkChangesApplied(baselined));
        Assert.Throws<InvalidOperationException>(() => center.RecordFollowUp(baselined, baseline));
        var followed = center.RecordFollowUp(baselined, followUp);
        Assert.Throws<InvalidOperationException>(() => center.Evaluate(followed, baseline, Run()));
        Assert.Throws<InvalidOperationException>(() => center.Evaluate(baselined, baseline, followUp));
    }
}
