/*
 * Drives ExperimentCenter through its steps: draft, baseline, changes applied, follow-up,
 * evaluation and rollback. It checks how the outcome is decided from a baseline passport and a
 * follow-up passport. Each step takes the record returned by the previous step and returns it with
 * the next status. Steps called out of order, or with a passport of the wrong scenario or not the
 * recorded one, raise InvalidOperationException. The outcome tests build passports from hand-made
 * metrics that are all LowerIsBetter, so a smaller value is an improvement.
 */
using Valnetec.Core.Models;
using Valnetec.Core.Performance;
using Valnetec.Core.Services;
using static Valnetec.Core.Models.ExperimentOutcome;
using static Valnetec.Core.Models.ExperimentStatus;

namespace Valnetec.Tests.Core;

public sealed class ExperimentCenterTests
{
    /// <summary>
    /// One change, nvidia-driver, which Experiment uses unless a test passes its own list.
    /// </summary>
    private static readonly ExperimentChange[] Changes = [new() { Id = "nvidia-driver", Title = "Обновлён драйвер NVIDIA" }];
    private static readonly ExperimentCenter Center = new();

    /// <summary>
    /// Every metric is Available and LowerIsBetter, with a default noise band of 5 percent. The Id
    /// is the kind's name, so the same kind built twice gets the same Id.
    /// </summary>
    private static PerformanceMetric Metric(PerformanceMetricKind kind, double value, double band = 5) => new()
    {
        Id = kind.ToString(), Kind = kind, Value = value, Direction = PerformanceMetricDirection.LowerIsBetter,
        Availability = CollectorAvailability.Available, Source = "Stopwatch", MinimumMeaningfulChangePercent = band
    };

    /// <summary>
    /// Launch scenario on the CoreScans.Desktop context with workload "game-launch". Only the
    /// metrics change from one call to the next.
    /// </summary>
    private static PerformancePassport Run(params PerformanceMetric[] metrics) => new()
    {
        Scenario = PerformanceScenarioKind.Launch,
        Context = PerformancePassportBuilder.CreateContext(CoreScans.Desktop()) with { WorkloadId = "game-launch" },
        Metrics = metrics
    };

    /// <summary>
    /// Shortcut that skips MarkChangesApplied: draft, baseline, follow-up, then evaluate.
    /// RecordFollowUp straight after RecordBaseline is accepted, so marking the changes applied is
    /// not required before a follow-up.
    /// </summary>
    private static PerformanceExperiment Experiment(PerformancePassport baseline, PerformancePassport followUp, ExperimentChange[]? changes = null)
    {
        var draft = Center.CreateDraft("Запуск", "Быстрее", PerformanceScenarioKind.Launch, changes ?? Changes);
        return Center.Evaluate(Center.RecordFollowUp(Center.RecordBaseline(draft, baseline), followUp), baseline, followUp);
    }

    [Fact]
    public void ExperimentRunsFromDraftThroughEvaluationToRollback()
    {
        var builder = new PerformancePassportBuilder();
        var baseline = builder.FromScanReport(CoreScans.Desktop(cpu: 40), name: "До");
        var followUp = builder.FromScanReport(CoreScans.Desktop(cpu: 30), name: "После");
        IExperimentCenter center = new ExperimentCenter();

        // The name " Драйвер " comes back trimmed, and the blank note " " is dropped.
        var draft = center.CreateDraft(" Драйвер ", "Снижает загрузку CPU", PerformanceScenarioKind.System, Changes, notes: ["Простой", " "]);
        var baselined = center.RecordBaseline(draft, baseline);
        var applied = center.MarkChangesApplied(baselined);
        var followed = center.RecordFollowUp(applied, followUp);
        var evaluated = center.Evaluate(followed, baseline, followUp);
        var rolledBack = center.MarkRolledBack(evaluated, "Откат");

        Assert.Equal("Драйвер", draft.Name);
        Assert.Equal((BaselineCaptured, baseline.Id), (baselined.Status, baselined.BaselinePassportId));
        Assert.Equal(ChangeApplied, applied.Status);
        Assert.Equal((FollowUpCaptured, followUp.Id), (followed.Status, followed.FollowUpPassportId));
        Assert.Equal(Evaluated, evaluated.Status);
        var evaluation = evaluated.Evaluation!;
        // Both passports come from the same desktop, so the comparison is Comparable. Only the CPU
        // reading differs, 40 versus 30.
        Assert.Equal(PerformanceComparisonDisposition.Comparable, evaluation.Comparison.Disposition);
        // A scan passport holds no outcome metric, so an idle CPU drop alone does not prove the change helped.
        Assert.Equal(Inconclusive, evaluation.Outcome);
        Assert.Equal((RolledBack, evaluation), (rolledBack.Status, rolledBack.Evaluation));
        // The blank note is gone, and the rollback reason is added after the remaining note.
        Assert.Equal(["Простой", "Откат"], rolledBack.Notes);

        // A name made only of spaces is refused.
        Assert.Throws<ArgumentException>(() => center.CreateDraft("   ", "Гипотеза", PerformanceScenarioKind.System));
    }

    [Fact]
    public void OnlyOutcomeMetricsBeyondNoiseDecideTheOutcome()
    {
        // The duration baseline is 8400 ms with the default band of 5%. A band of 0 on memory
        // means no change in memory is treated as noise.
        var duration = Metric(PerformanceMetricKind.DurationMilliseconds, 8400);
        var memory = Metric(PerformanceMetricKind.PeakPrivateBytes, 2.1e9, band: 0);
        var cpu = Metric(PerformanceMetricKind.CpuUsagePercent, 40);
        // 8400 to 6900 ms is a drop of 1500 / 8400 = 17.9%, well beyond the 5% band.
        var faster = duration with { Value = 6900 };

        // The outcome is Supported even though CPU rises from 40 to 70 (75% worse), because CPU
        // usage does not decide the outcome here.
        var supported = Experiment(Run(duration, memory, cpu), Run(faster, memory, cpu with { Value = 70 }));
        Assert.Equal((Evaluated, Supported), (supported.Status, supported.Evaluation!.Outcome));
        // 8400 to 9600 ms is 14.3% slower, beyond the band, so the outcome is Rejected.
        Assert.Equal(Rejected, Experiment(Run(duration), Run(duration with { Value = 9600 })).Evaluation!.Outcome);
        // Duration improves but peak memory grows 2.1e9 to 2.6e9, about 23.8% worse. The mixed
        // result is Inconclusive.
        Assert.Equal(Inconclusive, Experiment(Run(duration, memory), Run(faster, memory with { Value = 2.6e9 })).Evaluation!.Outcome);
        // Unchanged outcome metrics are noise, even with no noise band declared.
        Assert.Equal(Inconclusive, Experiment(Run(duration, memory), Run(duration, memory)).Evaluation!.Outcome);
        // With no changes listed, even a clear improvement stays Inconclusive.
        Assert.Equal(Inconclusive, Experiment(Run(duration), Run(faster), changes: []).Evaluation!.Outcome);

        // A different CPU name puts the follow-up on another machine while the scenario and
        // workload stay the same.
        var otherMachine = Run(faster) with { Context = PerformancePassportBuilder.CreateContext(CoreScans.Desktop(cpuName: "Intel Core i7-12700K")) with { WorkloadId = "game-launch" } };
        var invalid = Experiment(Run(duration), otherMachine);
        // The experiment's status becomes Invalidated and its outcome Invalid, instead of any
        // judgement on the duration.
        Assert.Equal((Invalidated, Invalid), (invalid.Status, invalid.Evaluation!.Outcome));
    }

    [Fact]
    public void StepsOutOfOrderOrWithWrongPassportsAreRefused()
    {
        var baseline = Run();
        var followUp = Run();
        // "Cache" and " cache " collide once trimmed and compared without case, so the draft is
        // refused.
        Assert.Throws<ArgumentException>(() => Center.CreateDraft("Запуск", "Гипотеза", PerformanceScenarioKind.Launch,
            [new() { Id = "Cache", Title = "Очистка кэша шейдеров" }, new() { Id = " cache ", Title = "Повтор" }]));

        var draft = Center.CreateDraft("Запуск", "Гипотеза", PerformanceScenarioKind.Launch);
        // A draft that has never been evaluated cannot be rolled back.
        Assert.Throws<InvalidOperationException>(() => Center.MarkRolledBack(draft));
        // A baseline from the Game scenario does not fit a Launch draft.
        Assert.Throws<InvalidOperationException>(() => Center.RecordBaseline(draft, baseline with { Scenario = PerformanceScenarioKind.Game }));

        var baselined = Center.RecordBaseline(draft, baseline);
        // This draft was created with no changes, and marking changes applied on it is refused.
        Assert.Throws<InvalidOperationException>(() => Center.MarkChangesApplied(baselined));
        // The baseline passport itself cannot be recorded again as the follow-up.
        Assert.Throws<InvalidOperationException>(() => Center.RecordFollowUp(baselined, baseline));
        var followed = Center.RecordFollowUp(baselined, followUp);
        // Evaluate needs the exact follow-up passport that was recorded. A freshly built Run() is
        // refused.
        Assert.Throws<InvalidOperationException>(() => Center.Evaluate(followed, baseline, Run()));
    }
}
