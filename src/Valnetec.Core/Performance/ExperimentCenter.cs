/*
 * Drives one performance experiment through its lifecycle. Each step checks its preconditions and
 * then returns an updated copy of the experiment record. A caller creates a draft, records a
 * baseline passport, optionally marks the declared changes applied, records a follow-up passport,
 * then calls Evaluate with both passports. Each step requires the status left by an earlier step.
 * Evaluate passes the two passports to the comparison service and turns the result into an outcome
 * and a conclusion. Passports are linked to the experiment only by scenario and stored identifier,
 * so the same passports must be supplied again at evaluation.
 */
using Valnetec.Core.Models;
using Valnetec.Core.Services;

namespace Valnetec.Core.Performance;

/// <summary>
/// State machine for one performance experiment: Draft → BaselineCaptured → ChangeApplied →
/// FollowUpCaptured → Evaluated or Invalidated, with RolledBack reachable from any status but Draft and
/// Abandoned. Every transition returns a new record via "with" and never mutates the input.
/// </summary>
public sealed class ExperimentCenter : IExperimentCenter
{
    /// <summary>
    /// Comparison service used only by Evaluate. When no service is injected, a new
    /// PerformanceComparisonService is used instead.
    /// </summary>
    private readonly IPerformanceComparisonService _comparisonService;

    public ExperimentCenter(IPerformanceComparisonService? comparisonService = null)
    {
        _comparisonService = comparisonService ?? new PerformanceComparisonService();
    }

    /// <summary>
    /// Validates the name, hypothesis and changes, then builds a draft with trimmed text. Duplicate
    /// allowed differences are dropped. Notes are trimmed, stripped of blanks and de-duplicated
    /// case-sensitively, so notes [" a", "a", " "] become ["a"]. The initializer sets no status, so
    /// the draft status comes from the record's defaults.
    /// </summary>
    public PerformanceExperiment CreateDraft(
        string name,
        string hypothesis,
        PerformanceScenarioKind scenario,
        IReadOnlyList<ExperimentChange>? changes = null,
        IReadOnlyList<ComparisonDimension>? allowedContextDifferences = null,
        Guid? relatedActionOperationId = null,
        IReadOnlyList<string>? notes = null)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("Укажите название эксперимента.", nameof(name));
        }

        if (string.IsNullOrWhiteSpace(hypothesis))
        {
            throw new ArgumentException("Укажите проверяемую гипотезу.", nameof(hypothesis));
        }

        // A null change list becomes empty. That is allowed here, but it later blocks
        // MarkChangesApplied and makes any evaluation Inconclusive.
        var safeChanges = changes ?? [];
        ValidateChanges(safeChanges);

        return new PerformanceExperiment
        {
            Name = name.Trim(),
            Hypothesis = hypothesis.Trim(),
            Scenario = scenario,
            Changes = safeChanges.ToArray(),
            AllowedContextDifferences = (allowedContextDifferences ?? []).Distinct().ToArray(),
            RelatedActionOperationId = relatedActionOperationId,
            Notes = (notes ?? [])
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.Ordinal)
                .ToArray()
        };
    }

    /// <summary>
    /// Only a Draft experiment accepts a baseline. The passport must share the experiment's
    /// scenario and have a non-empty Id, and only that Id is stored on the experiment.
    /// </summary>
    public PerformanceExperiment RecordBaseline(PerformanceExperiment experiment, PerformancePassport baseline)
    {
        ArgumentNullException.ThrowIfNull(experiment);
        ArgumentNullException.ThrowIfNull(baseline);
        RequireStatus(experiment, ExperimentStatus.Draft);
        RequireScenario(experiment, baseline);
        return experiment with
        {
            BaselinePassportId = RequirePassportId(baseline),
            Status = ExperimentStatus.BaselineCaptured,
            UpdatedAt = DateTimeOffset.UtcNow
        };
    }

    public PerformanceExperiment MarkChangesApplied(PerformanceExperiment experiment)
    {
        ArgumentNullException.ThrowIfNull(experiment);
        RequireStatus(experiment, ExperimentStatus.BaselineCaptured);
        // Refuses to mark changes applied when none were declared, so a plain before/after
        // comparison cannot be presented as an optimisation.
        if (experiment.Changes.Count == 0)
        {
            throw new InvalidOperationException("У эксперимента нет заявленного изменения. Нельзя выдавать сравнение за результат оптимизации.");
        }

        return experiment with { Status = ExperimentStatus.ChangeApplied, UpdatedAt = DateTimeOffset.UtcNow };
    }

    public PerformanceExperiment RecordFollowUp(PerformanceExperiment experiment, PerformancePassport followUp)
    {
        ArgumentNullException.ThrowIfNull(experiment);
        ArgumentNullException.ThrowIfNull(followUp);
        // A follow-up is also accepted straight from BaselineCaptured, which makes
        // MarkChangesApplied optional. An experiment with no changes can still reach evaluation
        // along this path.
        if (experiment.Status is not (ExperimentStatus.BaselineCaptured or ExperimentStatus.ChangeApplied))
        {
            throw new InvalidOperationException("Последующий замер можно записать только после базового замера или заявленного изменения.");
        }

        RequireScenario(experiment, followUp);
        var followUpId = RequirePassportId(followUp);
        // Stops the baseline passport from being reused as the follow-up, since comparing a
        // passport with itself would measure nothing.
        if (followUpId == experiment.BaselinePassportId)
        {
            throw new InvalidOperationException("Нужен новый паспорт после изменения, а не повторная ссылка на базовый замер.");
        }

        return experiment with
        {
            FollowUpPassportId = followUpId,
            Status = ExperimentStatus.FollowUpCaptured,
            UpdatedAt = DateTimeOffset.UtcNow
        };
    }

    public PerformanceExperiment Evaluate(
        PerformanceExperiment experiment,
        PerformancePassport baseline,
        PerformancePassport followUp)
    {
        ArgumentNullException.ThrowIfNull(experiment);
        ArgumentNullException.ThrowIfNull(baseline);
        ArgumentNullException.ThrowIfNull(followUp);
        RequireStatus(experiment, ExperimentStatus.FollowUpCaptured);
        RequireScenario(experiment, baseline);
        RequireScenario(experiment, followUp);
        // Passports are matched to the recorded stages by Id only. Passing any other passports
        // here would make the compared data differ from the stored stages.
        if (experiment.BaselinePassportId != baseline.Id || experiment.FollowUpPassportId != followUp.Id)
        {
            throw new InvalidOperationException("Паспорта не совпадают с сохранёнными этапами эксперимента.");
        }

        // The only policy input is the experiment's allowed context differences, which were fixed
        // when the draft was created.
        var comparison = _comparisonService.Compare(baseline, followUp, new PerformanceComparisonPolicy
        {
            AllowedDifferences = experiment.AllowedContextDifferences
        });
        var evaluation = BuildEvaluation(experiment, comparison);
        return experiment with
        {
            Status = evaluation.Outcome == ExperimentOutcome.Invalid ? ExperimentStatus.Invalidated : ExperimentStatus.Evaluated,
            Evaluation = evaluation,
            UpdatedAt = DateTimeOffset.UtcNow
        };
    }

    public PerformanceExperiment MarkRolledBack(PerformanceExperiment experiment, string? note = null)
    {
        ArgumentNullException.ThrowIfNull(experiment);
        // Rollback is accepted from every status except Draft and Abandoned, including Evaluated,
        // Invalidated and an earlier RolledBack.
        if (experiment.Status is ExperimentStatus.Draft or ExperimentStatus.Abandoned)
        {
            throw new InvalidOperationException("Нечего отмечать как откатанное.");
        }

        // Existing notes are copied into a new list, so the input record's array stays untouched.
        // The trimmed note is appended and duplicates are removed, so repeating an existing note
        // adds nothing.
        var notes = experiment.Notes.ToList();
        if (!string.IsNullOrWhiteSpace(note))
        {
            notes.Add(note.Trim());
        }

        return experiment with
        {
            Status = ExperimentStatus.RolledBack,
            UpdatedAt = DateTimeOffset.UtcNow,
            Notes = notes.Distinct(StringComparer.Ordinal).ToArray()
        };
    }

    /// <summary>
    /// The checks run in a fixed order. A comparison not marked Comparable yields Invalid first. An
    /// empty change list then yields Inconclusive. Only after both checks are metric verdicts
    /// counted. Every result carries the comparison's limitations as its warnings.
    /// </summary>
    private static ExperimentEvaluation BuildEvaluation(
        PerformanceExperiment experiment,
        PerformanceComparison comparison)
    {
        if (comparison.Disposition != PerformanceComparisonDisposition.Comparable)
        {
            return new ExperimentEvaluation
            {
                Outcome = ExperimentOutcome.Invalid,
                Comparison = comparison,
                Conclusion = "Эксперимент не дал результата: условия до и после не подтверждены как сопоставимые.",
                Warnings = comparison.Limitations
            };
        }

        if (experiment.Changes.Count == 0)
        {
            return new ExperimentEvaluation
            {
                Outcome = ExperimentOutcome.Inconclusive,
                Comparison = comparison,
                Conclusion = "Нет заявленного изменения, поэтому разницу между замерами нельзя выдавать за эффект оптимизации.",
                Warnings = comparison.Limitations
            };
        }

        // Only outcome metric kinds count. Supported needs at least one improvement and no
        // regression, and Rejected needs the reverse. For example, 2 improved and 1 regressed
        // gives Inconclusive, and so do 0 and 0.
        var outcomeMetrics = comparison.Metrics.Where(IsOutcomeMetric).ToArray();
        var improvements = outcomeMetrics.Count(x => x.Verdict == MetricComparisonVerdict.Improved);
        var regressions = outcomeMetrics.Count(x => x.Verdict == MetricComparisonVerdict.Regressed);
        var outcome = improvements > 0 && regressions == 0
            ? ExperimentOutcome.Supported
            : regressions > 0 && improvements == 0
                ? ExperimentOutcome.Rejected
                : ExperimentOutcome.Inconclusive;
        // The Inconclusive text tells apart two cases: no outcome metrics at all, and metrics that
        // are mixed or within noise.
        var conclusion = outcome switch
        {
            ExperimentOutcome.Supported => "Заявленная гипотеза поддержана измеримыми метриками выше порога шума.",
            ExperimentOutcome.Rejected => "Замер показывает ухудшение измеримых метрик выше порога шума.",
            _ => outcomeMetrics.Length == 0
                ? "Нет измеримой целевой метрики, поэтому польза оптимизации не подтверждена."
                : "Метрики смешанные или находятся в пределах шума; пользу оптимизации нельзя подтвердить."
        };

        return new ExperimentEvaluation
        {
            Outcome = outcome,
            Comparison = comparison,
            Conclusion = conclusion,
            Warnings = comparison.Limitations
        };
    }

    /// <summary>
    /// Metric kinds whose verdicts decide the outcome: durations, peak memory, GPU maxima and OCR
    /// counts. Any other metric kind in the comparison is ignored by BuildEvaluation.
    /// </summary>
    private static bool IsOutcomeMetric(PerformanceMetricComparison metric) =>
        metric.Kind is PerformanceMetricKind.DurationMilliseconds
            or PerformanceMetricKind.AverageStepDurationMilliseconds
            or PerformanceMetricKind.PeakPrivateBytes
            or PerformanceMetricKind.PeakWorkingSetBytes
            or PerformanceMetricKind.GpuMaximumUtilizationPercent
            or PerformanceMetricKind.GpuMaximumMemoryUtilizationPercent
            or PerformanceMetricKind.GpuMaximumPowerMilliwatts
            or PerformanceMetricKind.OcrProcessedCount
            or PerformanceMetricKind.OcrSkippedBySelectorCount;

    private static void RequireScenario(PerformanceExperiment experiment, PerformancePassport passport)
    {
        // A passport from another scenario is rejected at every stage that receives one, including
        // both passports at evaluation.
        if (passport.Scenario != experiment.Scenario)
        {
            throw new InvalidOperationException("Сценарий паспорта не совпадает со сценарием эксперимента.");
        }
    }

    private static Guid RequirePassportId(PerformancePassport passport)
    {
        // Rejects an empty Guid, because the stored Ids are later matched against the passports
        // given to Evaluate.
        if (passport.Id == Guid.Empty)
        {
            throw new ArgumentException("Паспорт должен иметь идентификатор.", nameof(passport));
        }

        return passport.Id;
    }

    private static void RequireStatus(PerformanceExperiment experiment, ExperimentStatus expected)
    {
        // The error message reports both the expected status and the actual one.
        if (experiment.Status != expected)
        {
            throw new InvalidOperationException($"Ожидалось состояние {expected}, текущее состояние: {experiment.Status}.");
        }
    }

    /// <summary>
    /// Each change needs a non-blank Id and Title. Ids are compared trimmed and case-insensitively,
    /// so "A1" and " a1 " collide. An empty list passes.
    /// </summary>
    private static void ValidateChanges(IReadOnlyList<ExperimentChange> changes)
    {
        var identifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var change in changes)
        {
            if (string.IsNullOrWhiteSpace(change.Id) || string.IsNullOrWhiteSpace(change.Title))
            {
                throw new ArgumentException("У каждого изменения должен быть идентификатор и название.", nameof(changes));
            }

            if (!identifiers.Add(change.Id.Trim()))
            {
                throw new ArgumentException("Идентификаторы изменений не должны повторяться.", nameof(changes));
            }
        }
    }
}
