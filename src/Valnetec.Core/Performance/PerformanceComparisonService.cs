/*
 * Compares a "before" and an "after" performance passport and decides whether their differences
 * can be credited to an experiment. Compare first evaluates one condition per comparison dimension
 * from the two contexts and the policy. It derives a single disposition from the required
 * conditions, then judges every metric id against that disposition. Limitations and the summary
 * are built last from the conditions, metrics and disposition. The order matters, because each
 * stage reads the previous stage's output. The class holds no state, so calls are independent.
 */
using System.Globalization;
using Valnetec.Core.Models;
using Valnetec.Core.Services;

namespace Valnetec.Core.Performance;

/// <summary>
/// Stateless implementation; all helpers are static and work only on their arguments.
/// </summary>
public sealed class PerformanceComparisonService : IPerformanceComparisonService
{
    /// <summary>
    /// Entry point; throws ArgumentNullException for either passport and otherwise always returns a
    /// result, even for incompatible inputs.
    /// </summary>
    public PerformanceComparison Compare(
        PerformancePassport before,
        PerformancePassport after,
        PerformanceComparisonPolicy? policy = null)
    {
        ArgumentNullException.ThrowIfNull(before);
        ArgumentNullException.ThrowIfNull(after);
        // A null policy is replaced by a default instance, so the helpers below never see null.
        policy ??= new();
        var conditions = BuildConditions(before, after, policy);
        // Mismatch outranks Missing: one required Mismatch makes the pair Incompatible even when
        // other conditions are only Missing. NotRequired and AllowedDifference states never block
        // a Comparable result.
        var disposition = conditions.Any(x => x.IsRequired && x.State == ComparisonConditionState.Mismatch)
            ? PerformanceComparisonDisposition.Incompatible
            : conditions.Any(x => x.IsRequired && x.State == ComparisonConditionState.Missing)
                ? PerformanceComparisonDisposition.NeedsVerification
                : PerformanceComparisonDisposition.Comparable;
        // Metrics are computed after the disposition because CompareMetric refuses to give
        // verdicts unless the pair is Comparable.
        var metrics = CompareMetrics(before, after, disposition);
        var limitations = BuildLimitations(before, after, conditions, metrics, disposition);
        return new()
        {
            BeforePassportId = before.Id,
            AfterPassportId = after.Id,
            Disposition = disposition,
            Conditions = conditions,
            Metrics = metrics,
            Limitations = limitations,
            Summary = BuildSummary(disposition, metrics, limitations)
        };
    }

    private static IReadOnlyList<PerformanceComparisonCondition> BuildConditions(
        PerformancePassport before,
        PerformancePassport after,
        PerformanceComparisonPolicy policy)
    {
        // Computed once because it switches the Workload, MeasurementProtocol, Power and
        // Repeatability conditions. For Workload and Power it also takes away the policy's ability
        // to excuse a difference.
        var repeatableSystemProtocol = RequiresRepeatableSystemProtocol(before, after);
        // List order is the order callers see in Conditions. Device, OperatingSystem, Scenario and
        // DriverSet are always required; the rest depend on scenario kinds, on whether either side
        // supplied a value, or on the repeatable-protocol flag.
        var conditions = new List<PerformanceComparisonCondition>
        {
            Condition(ComparisonDimension.Device, true, before.Context.DeviceFingerprint, after.Context.DeviceFingerprint, policy,
                "Паспорт относится к одному устройству.", allowDeclaredDifference: true),
            Condition(ComparisonDimension.OperatingSystem, true, OperatingSystem(before.Context), OperatingSystem(after.Context), policy,
                "Версия Windows и номер сборки совпадают.", allowDeclaredDifference: true),
            Condition(ComparisonDimension.Scenario, true, before.Scenario.ToString(), after.Scenario.ToString(), policy,
                "Сравнивается один тип сценария.", allowDeclaredDifference: true),
            Condition(ComparisonDimension.Target,
                RequiresTarget(before.Scenario, after.Scenario, before.Context, after.Context),
                before.Context.TargetId, after.Context.TargetId, policy,
                "Совпадает игра, приложение или сетевой узел.", allowDeclaredDifference: true),
            Condition(ComparisonDimension.Workload,
                RequiresWorkload(before.Scenario, after.Scenario, before.Context, after.Context, repeatableSystemProtocol),
                before.Context.WorkloadId, after.Context.WorkloadId, policy,
                "Нагрузка или маршрут теста совпадает.", allowDeclaredDifference: !repeatableSystemProtocol),
            Condition(ComparisonDimension.MeasurementProtocol,
                repeatableSystemProtocol,
                before.Context.MeasurementProtocolId, after.Context.MeasurementProtocolId, policy,
                "Повторяемый протокол измерения совпадает.", allowDeclaredDifference: false),
            RepeatabilityCondition(repeatableSystemProtocol, before.Context, after.Context),
            Condition(ComparisonDimension.Display,
                RequiresDisplay(before.Scenario, after.Scenario, before.Context, after.Context),
                before.Context.DisplayConfiguration, after.Context.DisplayConfiguration, policy,
                "Режим экрана и разрешение совпадают.", allowDeclaredDifference: true),
            Condition(ComparisonDimension.Power,
                RequiresPower(before.Scenario, after.Scenario, before.Context, after.Context, repeatableSystemProtocol),
                before.Context.PowerMode, after.Context.PowerMode, policy,
                "Питание и профиль производительности совпадают.", allowDeclaredDifference: !repeatableSystemProtocol),
            Condition(ComparisonDimension.DriverSet, true,
                before.Context.DriverSetFingerprint, after.Context.DriverSetFingerprint, policy,
                "Набор драйверов совпадает либо его изменение заявлено в эксперименте.", allowDeclaredDifference: true),
            Condition(ComparisonDimension.Network,
                RequiresNetwork(before.Scenario, after.Scenario, before.Context, after.Context),
                before.Context.NetworkProfileFingerprint, after.Context.NetworkProfileFingerprint, policy,
                "Сетевая конфигурация и маршрут проверки сопоставимы.", allowDeclaredDifference: true),
            Condition(ComparisonDimension.Configuration,
                RequiresConfiguration(before.Context, after.Context),
                before.Context.ConfigurationFingerprint, after.Context.ConfigurationFingerprint, policy,
                "Конфигурация оборудования и системы сопоставима.", allowDeclaredDifference: true)
        };
        // Comparing a passport with itself adds a second Configuration entry marked Missing. Such
        // a pair can therefore be NeedsVerification at best, or Incompatible if something else
        // mismatches.
        if (before.Id == after.Id)
        {
            conditions.Add(new()
            {
                Dimension = ComparisonDimension.Configuration,
                IsRequired = true,
                Before = before.Id.ToString("D"),
                After = after.Id.ToString("D"),
                State = ComparisonConditionState.Missing,
                Detail = "Нужны два разных паспорта: один до изменения и один после него."
            });
        }
        return conditions;
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins: not required gives NotRequired, a
    /// blank side gives Missing, and equal values give Met. A difference excused by the policy
    /// gives AllowedDifference; anything else gives Mismatch. A blank value therefore stays Missing
    /// even when the policy lists the dimension.
    /// </summary>
    private static PerformanceComparisonCondition Condition(
        ComparisonDimension dimension,
        bool required,
        string? before,
        string? after,
        PerformanceComparisonPolicy policy,
        string detail,
        bool allowDeclaredDifference = true)
    {
        if (!required) return new()
        {
            Dimension = dimension,
            IsRequired = false,
            Before = before,
            After = after,
            State = ComparisonConditionState.NotRequired,
            Detail = detail
        };
        // Whitespace-only counts as unmeasured, the same as null.
        if (string.IsNullOrWhiteSpace(before) || string.IsNullOrWhiteSpace(after)) return new()
        {
            Dimension = dimension,
            IsRequired = true,
            Before = before,
            After = after,
            State = ComparisonConditionState.Missing,
            Detail = detail + " Одно из значений не измерено."
        };
        // Comparison ignores surrounding whitespace and letter case, so " Balanced" and "balanced"
        // are Met.
        if (string.Equals(before.Trim(), after.Trim(), StringComparison.OrdinalIgnoreCase)) return new()
        {
            Dimension = dimension,
            IsRequired = true,
            Before = before,
            After = after,
            State = ComparisonConditionState.Met,
            Detail = detail
        };
        // Both the caller flag and the policy must agree. With allowDeclaredDifference false, a
        // listed dimension still ends as Mismatch.
        if (allowDeclaredDifference && policy.AllowedDifferences.Contains(dimension)) return new()
        {
            Dimension = dimension,
            IsRequired = true,
            Before = before,
            After = after,
            State = ComparisonConditionState.AllowedDifference,
            Detail = detail + " Разница явно заявлена в эксперименте."
        };
        return new()
        {
            Dimension = dimension,
            IsRequired = true,
            Before = before,
            After = after,
            State = ComparisonConditionState.Mismatch,
            Detail = detail + " Разница не заявлена, поэтому результат нельзя приписывать изменению."
        };
    }

    /// <summary>
    /// Unlike Condition, this never yields Mismatch or AllowedDifference: a required repeatability
    /// check is either Met or Missing.
    /// </summary>
    private static PerformanceComparisonCondition RepeatabilityCondition(
        bool required,
        PerformancePassportContext before,
        PerformancePassportContext after)
    {
        // The evidence text is built even when not required, so the result always shows the sample
        // count and reliability of both sides.
        var beforeEvidence = RepeatabilityEvidence(before);
        var afterEvidence = RepeatabilityEvidence(after);
        if (!required) return new()
        {
            Dimension = ComparisonDimension.Repeatability,
            IsRequired = false,
            Before = beforeEvidence,
            After = afterEvidence,
            State = ComparisonConditionState.NotRequired,
            Detail = "Каждый системный результат подтверждён повторными согласованными замерами."
        };
        // Both sides must pass independently. For example, n=3 consistent before and n=1 after is
        // Missing.
        var sufficient = HasRepeatabilityEvidence(before) && HasRepeatabilityEvidence(after);
        return new()
        {
            Dimension = ComparisonDimension.Repeatability,
            IsRequired = true,
            Before = beforeEvidence,
            After = afterEvidence,
            State = sufficient ? ComparisonConditionState.Met : ComparisonConditionState.Missing,
            Detail = "Каждый системный результат подтверждён повторными согласованными замерами." +
                     (sufficient ? string.Empty : " Нужны не менее двух повторов в каждом паспорте и отметка о согласованности результата.")
        };
    }

    /// <summary>
    /// Returns one entry per distinct metric id across both passports, sorted case-insensitively,
    /// including ids present on only one side.
    /// </summary>
    private static IReadOnlyList<PerformanceMetricComparison> CompareMetrics(
        PerformancePassport before,
        PerformancePassport after,
        PerformanceComparisonDisposition disposition)
    {
        // Grouping is case-insensitive, so "Fps" and "fps" in one passport count as two
        // measurements of the same id.
        var beforeMetrics = before.Metrics
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToArray(), StringComparer.OrdinalIgnoreCase);
        var afterMetrics = after.Metrics
            .GroupBy(x => x.Id, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToArray(), StringComparer.OrdinalIgnoreCase);
        // The union of ids lets a metric measured on one side only still appear, as Inconclusive.
        var ids = beforeMetrics.Keys.Concat(afterMetrics.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase);
        var result = new List<PerformanceMetricComparison>();
        foreach (var id in ids)
        {
            beforeMetrics.TryGetValue(id, out var beforeRows);
            afterMetrics.TryGetValue(id, out var afterRows);
            // Only a single measurement is passed on; duplicates become null here. The real counts
            // are passed separately so CompareMetric can explain the rejection.
            var left = beforeRows is { Length: 1 } ? beforeRows[0] : null;
            var right = afterRows is { Length: 1 } ? afterRows[0] : null;
            result.Add(CompareMetric(id, left, right, disposition, beforeRows?.Length ?? 0, afterRows?.Length ?? 0));
        }
        return result;
    }

    private static PerformanceMetricComparison CompareMetric(
        string id,
        PerformanceMetric? before,
        PerformanceMetric? after,
        PerformanceComparisonDisposition disposition,
        int beforeCount,
        int afterCount)
    {
        // The prototype supplies name, kind, direction and unit for the output, preferring the
        // before side.
        var prototype = before ?? after ?? throw new InvalidOperationException("Метрика сравнения отсутствует.");
        // Evidence always has exactly two entries, before then after, with a placeholder for a
        // side that is null.
        var evidence = new[]
        {
            Evidence("before", "До", before),
            Evidence("after", "После", after)
        };
        // The guards below run in order and the first failure decides the Detail text. The count
        // check comes first because the later guards dereference both metrics.
        if (beforeCount != 1 || afterCount != 1)
            return Inconclusive(id, prototype, before, after, evidence,
                "Метрика должна быть измерена ровно один раз в каждом паспорте.");
        // A pair that is not Comparable keeps its numbers but gets no verdict, whatever the values
        // show.
        if (disposition != PerformanceComparisonDisposition.Comparable)
            return Inconclusive(id, prototype, before, after, evidence,
                "Условия сравнения не подтверждены; изменение метрики не интерпретируется.");
        // Units are compared case-insensitively but without trimming, unlike context values in
        // Condition.
        if (before!.Kind != after!.Kind || !string.Equals(before.Unit, after.Unit, StringComparison.OrdinalIgnoreCase))
            return Inconclusive(id, prototype, before, after, evidence, "Тип или единица измерения отличаются.");
        if (before.Availability != CollectorAvailability.Available ||
            after.Availability != CollectorAvailability.Available ||
            before.Value is null || after.Value is null)
            return Inconclusive(id, prototype, before, after, evidence, "Нет двух доступных числовых измерений.");
        // Informational metrics have no better direction; the two sides must also agree on
        // direction, since the sign flip below uses only the before side.
        if (before.Direction == PerformanceMetricDirection.Informational || after.Direction != before.Direction)
            return Inconclusive(id, prototype, before, after, evidence,
                "Для метрики не задано единое направление пользы.");
        if (!string.Equals(before.Source, after.Source, StringComparison.OrdinalIgnoreCase))
            return Inconclusive(id, prototype, before, after, evidence, "Источник измерения изменился между прогонами.");
        // A zero base would make the percent division infinite or NaN; Inconclusive still reports
        // the absolute delta.
        if (Math.Abs(before.Value.Value) < double.Epsilon)
            return Inconclusive(id, prototype, before, after, evidence,
                "Базовое значение равно нулю; процентное изменение нельзя оценить честно.");
        // Percent is relative to the absolute base, so a negative base keeps the sign meaningful.
        // Example: 100 to 90 gives delta -10 and -10%, and -50 to -40 gives delta 10 and 20%.
        var delta = after.Value.Value - before.Value.Value;
        var percent = delta / Math.Abs(before.Value.Value) * 100d;
        // The stricter of the two thresholds applies, and a negative threshold is clamped to 0.
        // An unchanged value is never Improved or Regressed, even with a threshold of 0.
        var threshold = Math.Max(0d, Math.Max(before.MinimumMeaningfulChangePercent, after.MinimumMeaningfulChangePercent));
        // Flips the sign so that positive always means better. Example: a non-HigherIsBetter
        // latency going from 20 to 18 is -10%, giving usefulChange 10.
        var usefulChange = before.Direction == PerformanceMetricDirection.HigherIsBetter ? percent : -percent;
        // Both bounds are inclusive, so a change exactly equal to the threshold counts as a real
        // change. Example: threshold 5, usefulChange -5 is Regressed, and -4.9 is WithinNoise; a
        // zero change is WithinNoise.
        var verdict = usefulChange > 0 && usefulChange >= threshold
            ? MetricComparisonVerdict.Improved
            : usefulChange < 0 && usefulChange <= -threshold ? MetricComparisonVerdict.Regressed : MetricComparisonVerdict.WithinNoise;
        return new()
        {
            MetricId = id,
            Name = prototype.Name,
            Kind = prototype.Kind,
            Direction = prototype.Direction,
            Unit = prototype.Unit,
            Before = before.Value,
            After = after.Value,
            AbsoluteDelta = delta,
            PercentDelta = percent,
            MeaningfulChangePercent = threshold,
            Verdict = verdict,
            Evidence = evidence,
            Detail = verdict switch
            {
                MetricComparisonVerdict.Improved => "Изменение выше заданного порога шума.",
                MetricComparisonVerdict.Regressed => "Изменение хуже заданного порога шума.",
                _ => "Изменение находится в пределах заданного порога шума."
            }
        };
    }

    /// <summary>
    /// Builds an Inconclusive entry that still carries whatever numbers exist, so callers can show
    /// observations without a verdict.
    /// </summary>
    private static PerformanceMetricComparison Inconclusive(
        string id,
        PerformanceMetric prototype,
        PerformanceMetric? before,
        PerformanceMetric? after,
        IReadOnlyList<PassportEvidence> evidence,
        string detail)
    {
        // The absolute delta appears only when both sides have a value; availability is not
        // checked here.
        var absolute = before?.Value is { } b && after?.Value is { } a ? a - b : (double?)null;
        // Percent follows the same rule as CompareMetric, with the absolute base and no percent
        // for a zero base. Example: 0 to 5 gives absolute 5 and null percent.
        var percent = absolute is { } delta && before?.Value is { } reference && Math.Abs(reference) >= double.Epsilon
            ? delta / Math.Abs(reference) * 100d
            : (double?)null;
        return new()
        {
            MetricId = id,
            Name = prototype.Name,
            Kind = prototype.Kind,
            Direction = prototype.Direction,
            Unit = prototype.Unit,
            Before = before?.Value,
            After = after?.Value,
            AbsoluteDelta = absolute,
            PercentDelta = percent,
            MeaningfulChangePercent = Math.Max(before?.MinimumMeaningfulChangePercent ?? 0d,
                after?.MinimumMeaningfulChangePercent ?? 0d),
            Verdict = MetricComparisonVerdict.Inconclusive,
            Evidence = evidence,
            Detail = detail
        };
    }

    /// <summary>
    /// Formats values with "G" and invariant culture so the text does not vary with machine locale.
    /// A missing metric is reported as Unavailable with the passport as source.
    /// </summary>
    private static PassportEvidence Evidence(string id, string title, PerformanceMetric? metric) => metric is null
        ? new() { Id = id, Title = title, Value = "Не измерено", Source = "Паспорт", Availability = CollectorAvailability.Unavailable }
        : new()
        {
            Id = id,
            Title = title,
            Value = metric.Value?.ToString("G", CultureInfo.InvariantCulture) ?? "Не измерено",
            Source = metric.Source,
            Availability = metric.Availability,
            Detail = metric.Detail
        };

    /// <summary>
    /// Order is fixed: both passports' own limitations first, then comparison-level notes, then
    /// failing condition details. Blank entries and exact duplicates are dropped, keeping the first
    /// occurrence.
    /// </summary>
    private static IReadOnlyList<string> BuildLimitations(
        PerformancePassport before,
        PerformancePassport after,
        IReadOnlyList<PerformanceComparisonCondition> conditions,
        IReadOnlyList<PerformanceMetricComparison> metrics,
        PerformanceComparisonDisposition disposition)
    {
        var limitations = new List<string>();
        limitations.AddRange(before.Limitations);
        limitations.AddRange(after.Limitations);
        // Added for both Incompatible and NeedsVerification.
        if (disposition != PerformanceComparisonDisposition.Comparable)
            limitations.Add("Итоговая оценка не дана: обязательные условия сравнения не подтверждены.");
        // When the repeatable protocol applies, any of its four dimensions not Met adds the note.
        // This includes Missing, Mismatch and AllowedDifference; NotRequired cannot occur for
        // these dimensions, since they are all required in that case.
        if (RequiresRepeatableSystemProtocol(before, after) &&
            conditions.Any(x => x.IsRequired && x.State != ComparisonConditionState.Met && x.Dimension is
                ComparisonDimension.Workload or ComparisonDimension.MeasurementProtocol or
                ComparisonDimension.Power or ComparisonDimension.Repeatability))
            limitations.Add("Системные числа сохранены как наблюдения: без одинаковых нагрузки, протокола, питания и повторяемости их нельзя выдавать за улучшение или ухудшение.");
        // Fires whenever no metric has a concrete verdict, which is always true when the
        // disposition is not Comparable.
        if (!metrics.Any(x => x.Verdict is MetricComparisonVerdict.Improved or MetricComparisonVerdict.Regressed or MetricComparisonVerdict.WithinNoise))
            limitations.Add("Нет двух совместимых измерений с известным направлением пользы.");
        // Repeats the Detail of every blocking condition, so a user sees the reason for each one.
        limitations.AddRange(conditions.Where(x => x.IsRequired && x.State is ComparisonConditionState.Missing or ComparisonConditionState.Mismatch).Select(x => x.Detail));
        // Ordinal Distinct is case-sensitive, so texts that differ only in case are both kept.
        return limitations.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// The disposition takes precedence; metric counts are reported only for a Comparable pair.
    /// </summary>
    private static string BuildSummary(
        PerformanceComparisonDisposition disposition,
        IReadOnlyList<PerformanceMetricComparison> metrics,
        IReadOnlyList<string> limitations)
    {
        if (disposition == PerformanceComparisonDisposition.Incompatible)
            return "Паспорта несовместимы: результат не приписывается изменению.";
        if (disposition == PerformanceComparisonDisposition.NeedsVerification)
            return "Недостаточно контекста для достоверного сравнения; числа остаются наблюдениями без вывода об улучшении.";
        var improved = metrics.Count(x => x.Verdict == MetricComparisonVerdict.Improved);
        var regressed = metrics.Count(x => x.Verdict == MetricComparisonVerdict.Regressed);
        var noise = metrics.Count(x => x.Verdict == MetricComparisonVerdict.WithinNoise);
        // Inconclusive metrics are excluded from the counts, so a Comparable pair whose metrics
        // were all rejected gets the no-effect message.
        return improved + regressed + noise == 0
            ? "Условия совпадают, но измерения не позволяют оценить эффект."
            : $"Подтверждённые метрики: улучшений {improved}, ухудшений {regressed}, в пределах шума {noise}.";
    }

    /// <summary>
    /// This and the predicates below share one pattern: a dimension is required when either
    /// scenario is a listed kind, or when either side supplied a value. A value on one side only
    /// therefore makes the other side's gap Missing instead of being ignored.
    /// </summary>
    private static bool RequiresTarget(PerformanceScenarioKind before, PerformanceScenarioKind after,
        PerformancePassportContext first, PerformancePassportContext second) =>
        before is PerformanceScenarioKind.Game or PerformanceScenarioKind.Network ||
        after is PerformanceScenarioKind.Game or PerformanceScenarioKind.Network ||
        !string.IsNullOrWhiteSpace(first.TargetId) || !string.IsNullOrWhiteSpace(second.TargetId);

    /// <summary>
    /// Launch, Diagnostics, Game, Network and Thermal scenarios require a workload, and the
    /// repeatable protocol always does.
    /// </summary>
    private static bool RequiresWorkload(PerformanceScenarioKind before, PerformanceScenarioKind after,
        PerformancePassportContext first, PerformancePassportContext second, bool requiresRepeatableSystemProtocol) =>
        requiresRepeatableSystemProtocol ||
        before is PerformanceScenarioKind.Launch or PerformanceScenarioKind.Diagnostics or PerformanceScenarioKind.Game or PerformanceScenarioKind.Network or PerformanceScenarioKind.Thermal ||
        after is PerformanceScenarioKind.Launch or PerformanceScenarioKind.Diagnostics or PerformanceScenarioKind.Game or PerformanceScenarioKind.Network or PerformanceScenarioKind.Thermal ||
        !string.IsNullOrWhiteSpace(first.WorkloadId) || !string.IsNullOrWhiteSpace(second.WorkloadId);

    /// <summary>
    /// Only Game scenarios need display settings unless either side recorded them.
    /// </summary>
    private static bool RequiresDisplay(PerformanceScenarioKind before, PerformanceScenarioKind after,
        PerformancePassportContext first, PerformancePassportContext second) =>
        before is PerformanceScenarioKind.Game || after is PerformanceScenarioKind.Game ||
        !string.IsNullOrWhiteSpace(first.DisplayConfiguration) || !string.IsNullOrWhiteSpace(second.DisplayConfiguration);

    /// <summary>
    /// Game, Diagnostics and Thermal scenarios and the repeatable protocol require power settings.
    /// </summary>
    private static bool RequiresPower(PerformanceScenarioKind before, PerformanceScenarioKind after,
        PerformancePassportContext first, PerformancePassportContext second, bool requiresRepeatableSystemProtocol) =>
        requiresRepeatableSystemProtocol ||
        before is PerformanceScenarioKind.Game or PerformanceScenarioKind.Diagnostics or PerformanceScenarioKind.Thermal ||
        after is PerformanceScenarioKind.Game or PerformanceScenarioKind.Diagnostics or PerformanceScenarioKind.Thermal ||
        !string.IsNullOrWhiteSpace(first.PowerMode) || !string.IsNullOrWhiteSpace(second.PowerMode);

    /// <summary>
    /// Uses equality because Network is the only scenario kind that forces this dimension.
    /// </summary>
    private static bool RequiresNetwork(PerformanceScenarioKind before, PerformanceScenarioKind after,
        PerformancePassportContext first, PerformancePassportContext second) =>
        before == PerformanceScenarioKind.Network || after == PerformanceScenarioKind.Network ||
        !string.IsNullOrWhiteSpace(first.NetworkProfileFingerprint) ||
        !string.IsNullOrWhiteSpace(second.NetworkProfileFingerprint);

    /// <summary>
    /// No scenario forces configuration; it is checked only when at least one side recorded a
    /// fingerprint.
    /// </summary>
    private static bool RequiresConfiguration(PerformancePassportContext first, PerformancePassportContext second) =>
        !string.IsNullOrWhiteSpace(first.ConfigurationFingerprint) ||
        !string.IsNullOrWhiteSpace(second.ConfigurationFingerprint);

    /// <summary>
    /// Applies only when both scenarios are General and any metric on either side is Capacity or
    /// Efficiency. Example: a General pair with only latency-type metrics does not trigger it.
    /// </summary>
    private static bool RequiresRepeatableSystemProtocol(PerformancePassport before, PerformancePassport after) =>
        before.Scenario == PerformanceScenarioKind.General && after.Scenario == PerformanceScenarioKind.General &&
        (before.Metrics.Concat(after.Metrics).Any(x => x.Kind is PerformanceMetricKind.Capacity or PerformanceMetricKind.Efficiency));

    /// <summary>
    /// Two or more samples alone are not enough; the reliability must also be
    /// RepeatedAndConsistent.
    /// </summary>
    private static bool HasRepeatabilityEvidence(PerformancePassportContext context) =>
        context.MeasurementSampleCount >= 2 &&
        context.MeasurementReliability == MeasurementReliability.RepeatedAndConsistent;

    /// <summary>
    /// Display text only; it plays no part in deciding the state.
    /// </summary>
    private static string RepeatabilityEvidence(PerformancePassportContext context) =>
        $"n={context.MeasurementSampleCount}; {context.MeasurementReliability}";

    /// <summary>
    /// Returns an empty string when neither name nor build is known, so Condition reports Missing.
    /// Otherwise it builds "name|build", with "unknown" for a missing build. Example: a known build
    /// against a missing one gives different strings and so a Mismatch unless the policy allows it.
    /// </summary>
    private static string OperatingSystem(PerformancePassportContext context) =>
        string.IsNullOrWhiteSpace(context.OperatingSystem) && context.WindowsBuild is null
            ? ""
            : context.OperatingSystem + "|" + (context.WindowsBuild?.ToString(CultureInfo.InvariantCulture) ?? "unknown");
}
