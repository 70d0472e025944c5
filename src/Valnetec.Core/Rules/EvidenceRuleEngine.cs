/*
 * Matches measured facts against rule definitions without side effects or shared state. Evaluate
 * first indexes the facts by key, ignoring case, and then handles each rule in order. For each
 * rule, the engine validates it, evaluates every condition against the index, and folds the
 * required conditions into one state, where NotMatched outranks Inconclusive and Inconclusive
 * outranks Matched. EvaluateFindings keeps only the matched results and turns each one into a
 * Finding through ToFinding, copying the evidence from the matched conditions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Valnetec.Core.Models;
using Valnetec.Core.Services;

namespace Valnetec.Core.Rules;

/// Детерминированно сопоставляет измеренные факты с проверяемыми правилами.
public sealed class EvidenceRuleEngine : IEvidenceRuleEngine
{
    /// <summary>
    /// Returns one evaluation per rule in input order. A single invalid rule throws
    /// ArgumentException and aborts the whole call.
    /// </summary>
    public IReadOnlyList<EvidenceRuleEvaluation> Evaluate(
        IReadOnlyList<EvidenceRuleDefinition> rules,
        IReadOnlyList<EvidenceFact> facts)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(facts);

        // All facts for a key are kept, not just the first one, so duplicates can later be
        // reported as ambiguous; keys differing only in case share a group.
        var index = facts.GroupBy(x => x.Key, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.ToArray(), StringComparer.OrdinalIgnoreCase);
        // ToArray forces evaluation here, so validation errors surface inside this call rather
        // than during later enumeration.
        return rules.Select(rule => EvaluateOne(rule, index)).ToArray();
    }

    /// <summary>
    /// Inconclusive and NotMatched rules produce no finding. An empty rule list yields an empty
    /// array.
    /// </summary>
    public IReadOnlyList<Finding> EvaluateFindings(
        IReadOnlyList<EvidenceRuleDefinition> rules,
        IReadOnlyList<EvidenceFact> facts)
    {
        return Evaluate(rules, facts)
            .Where(x => x.State == EvidenceRuleEvaluationState.Matched)
            .Select(ToFinding)
            .ToArray();
    }

    public Finding ToFinding(EvidenceRuleEvaluation evaluation)
    {
        ArgumentNullException.ThrowIfNull(evaluation);
        // The Confidence check guards the .Value read below; EvaluateOne sets Confidence only for
        // Matched results.
        if (evaluation.State != EvidenceRuleEvaluationState.Matched || evaluation.Confidence is null)
        {
            throw new InvalidOperationException("В finding можно преобразовать только подтверждённое совпадение правила.");
        }

        // Evidence lists only the conditions that matched. Each entry falls back to "Не измерено"
        // as its source when no fact is attached.
        return new Finding
        {
            Id = evaluation.Rule.Id,
            RuleVersion = evaluation.Rule.Version,
            Title = evaluation.Rule.Title,
            Description = evaluation.Rule.Description,
            Category = evaluation.Rule.Category,
            Severity = evaluation.Rule.Severity,
            Confidence = evaluation.Confidence.Value,
            Recommendation = evaluation.Rule.Recommendation,
            Evidence = evaluation.Conditions
                .Where(x => x.State == RuleConditionEvaluationState.Matched)
                .Select(x => new EvidenceItem(
                    x.Condition.Title,
                    x.Observed,
                    x.Fact?.Source ?? "Не измерено"))
                .ToArray()
        };
    }

    private static EvidenceRuleEvaluation EvaluateOne(
        EvidenceRuleDefinition rule,
        IReadOnlyDictionary<string, EvidenceFact[]> facts)
    {
        ValidateRule(rule);
        // Optional conditions are evaluated and returned for display, but only the required ones
        // below decide the state.
        var conditions = rule.Conditions.Select(condition => EvaluateCondition(condition, facts)).ToArray();
        var required = conditions.Where(x => x.Condition.Required).ToArray();
        // Example: with one required condition NotMatched and another Inconclusive, the rule is
        // NotMatched because a contradiction outweighs missing data.
        var state = required.Any(x => x.State == RuleConditionEvaluationState.NotMatched)
            ? EvidenceRuleEvaluationState.NotMatched
            : required.Any(x => x.State == RuleConditionEvaluationState.Inconclusive)
                ? EvidenceRuleEvaluationState.Inconclusive
                : EvidenceRuleEvaluationState.Matched;
        return new EvidenceRuleEvaluation
        {
            Rule = rule,
            State = state,
            Confidence = state == EvidenceRuleEvaluationState.Matched ? rule.ConfidenceWhenMatched : null,
            Summary = state switch
            {
                EvidenceRuleEvaluationState.Matched => "Все обязательные условия правила подтверждены измерениями.",
                EvidenceRuleEvaluationState.NotMatched => "Как минимум одно обязательное условие противоречит правилу.",
                _ => "Недостаточно доступных измерений для вывода по правилу."
            },
            Conditions = conditions
        };
    }

    private static EvidenceRuleConditionEvaluation EvaluateCondition(
        EvidenceRuleCondition condition,
        IReadOnlyDictionary<string, EvidenceFact[]> facts)
    {
        // On a missing key TryGetValue leaves items null, which the next check treats as an
        // uncollected fact.
        facts.TryGetValue(condition.FactKey, out var items);
        if (items is null || items.Length == 0)
        {
            return Inconclusive(condition, null, "Факт не был собран.");
        }
        // Two facts with the same key (in any casing) make the condition Inconclusive instead of
        // picking one arbitrarily.
        if (items.Length != 1)
        {
            return Inconclusive(condition, null, "Для условия получено несколько неоднозначных значений.");
        }

        var fact = items[0];
        // Any availability other than Available, including Partial, stops evaluation, so
        // thresholds are never compared against incomplete data.
        if (fact.Availability != CollectorAvailability.Available)
        {
            return Inconclusive(
                condition,
                fact,
                fact.Availability == CollectorAvailability.Partial
                    ? "Источник измерения дал неполные данные; их недостаточно для вывода по этому условию."
                    : "Источник измерения недоступен полностью.");
        }

        var expected = Expected(condition);
        // Exists can only be Matched or Inconclusive. A missing value means "not measured", not a
        // contradiction.
        if (condition.Operator == EvidenceRuleOperator.Exists)
        {
            // A whitespace-only text value counts as absent.
            var exists = fact.NumericValue is not null || !string.IsNullOrWhiteSpace(fact.TextValue);
            return new EvidenceRuleConditionEvaluation
            {
                Condition = condition,
                Fact = fact,
                State = exists ? RuleConditionEvaluationState.Matched : RuleConditionEvaluationState.Inconclusive,
                Expected = expected,
                Observed = Observed(fact),
                Detail = exists ? "Факт измерен." : "Источник не вернул значение."
            };
        }
        if (IsNumeric(condition.Operator))
        {
            // A numeric operator on a text-only fact is Inconclusive, not NotMatched.
            if (fact.NumericValue is not { } observed)
            {
                return Inconclusive(condition, fact, "Для числового условия нет числового значения.");
            }
            // ValidateRule has already rejected numeric operators without a threshold, so the
            // value is present here.
            var expectedNumber = condition.NumericValue!.Value;
            // Example: a jitter of 15 against ≥ 15 matches, while 14.9 does not and yields
            // NotMatched.
            var matched = condition.Operator switch
            {
                EvidenceRuleOperator.GreaterThan => observed > expectedNumber,
                EvidenceRuleOperator.GreaterThanOrEqual => observed >= expectedNumber,
                EvidenceRuleOperator.LessThan => observed < expectedNumber,
                EvidenceRuleOperator.LessThanOrEqual => observed <= expectedNumber,
                _ => false
            };
            return new EvidenceRuleConditionEvaluation
            {
                Condition = condition,
                Fact = fact,
                State = matched ? RuleConditionEvaluationState.Matched : RuleConditionEvaluationState.NotMatched,
                Expected = expected,
                Observed = Observed(fact),
                Detail = matched ? "Порог условия достигнут." : "Порог условия не достигнут."
            };
        }

        // This path is reached for Equals and NotEquals. A missing text value is Inconclusive even
        // for NotEquals.
        if (string.IsNullOrEmpty(fact.TextValue))
        {
            return Inconclusive(condition, fact, "Для текстового условия нет текстового значения.");
        }
        // Comparison trims both sides and ignores case, so " Wi-Fi " equals "wi-fi".
        var equals = string.Equals(fact.TextValue.Trim(), condition.TextValue!.Trim(), StringComparison.OrdinalIgnoreCase);
        // NotEquals matches exactly when the trimmed, case-insensitive comparison fails.
        var textMatched = condition.Operator == EvidenceRuleOperator.Equals ? equals : !equals;
        return new EvidenceRuleConditionEvaluation
        {
            Condition = condition,
            Fact = fact,
            State = textMatched ? RuleConditionEvaluationState.Matched : RuleConditionEvaluationState.NotMatched,
            Expected = expected,
            Observed = Observed(fact),
            Detail = textMatched ? "Текстовое условие выполнено." : "Текстовое условие не выполнено."
        };
    }

    /// <summary>
    /// Builds the shared Inconclusive result. Observed reads "Не измерено" when there is no fact at
    /// all.
    /// </summary>
    private static EvidenceRuleConditionEvaluation Inconclusive(
        EvidenceRuleCondition condition,
        EvidenceFact? fact,
        string detail) => new()
        {
            Condition = condition,
            Fact = fact,
            State = RuleConditionEvaluationState.Inconclusive,
            Expected = Expected(condition),
            Observed = fact is null ? "Не измерено" : Observed(fact),
            Detail = detail
        };

    /// <summary>
    /// Runs for every rule on every evaluation, so a malformed definition fails loudly instead of
    /// silently never matching.
    /// </summary>
    private static void ValidateRule(EvidenceRuleDefinition rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        if (string.IsNullOrWhiteSpace(rule.Id) || string.IsNullOrWhiteSpace(rule.Title) || rule.Version < 1)
        {
            throw new ArgumentException("У правила должны быть идентификатор, название и положительная версия.", nameof(rule));
        }
        if (rule.Conditions.Count == 0)
        {
            throw new ArgumentException("Правило должно содержать хотя бы одно условие.", nameof(rule));
        }
        if (!rule.Conditions.Any(x => x.Required))
        {
            throw new ArgumentException("Правило должно содержать хотя бы одно обязательное доказательство.", nameof(rule));
        }
        foreach (var condition in rule.Conditions)
        {
            if (string.IsNullOrWhiteSpace(condition.Id) || string.IsNullOrWhiteSpace(condition.Title) ||
                string.IsNullOrWhiteSpace(condition.FactKey))
            {
                throw new ArgumentException("У условия должны быть идентификатор, название и ключ факта.", nameof(rule));
            }
            if (IsNumeric(condition.Operator) && condition.NumericValue is null)
            {
                throw new ArgumentException("Для числового оператора задан числовой порог.", nameof(rule));
            }
            if ((condition.Operator == EvidenceRuleOperator.Equals || condition.Operator == EvidenceRuleOperator.NotEquals) &&
                string.IsNullOrEmpty(condition.TextValue))
            {
                throw new ArgumentException("Для текстового оператора задано текстовое значение.", nameof(rule));
            }
        }
    }

    /// <summary>
    /// These four operators take the numeric path and require NumericValue.
    /// </summary>
    private static bool IsNumeric(EvidenceRuleOperator value) => value is EvidenceRuleOperator.GreaterThan or
        EvidenceRuleOperator.GreaterThanOrEqual or EvidenceRuleOperator.LessThan or EvidenceRuleOperator.LessThanOrEqual;
    /// <summary>
    /// Produces the human-readable threshold, for example "≥ 90" or "= " followed by the expected
    /// text.
    /// </summary>
    private static string Expected(EvidenceRuleCondition condition) => condition.Operator switch
    {
        EvidenceRuleOperator.Exists => "получено измерение",
        EvidenceRuleOperator.Equals => "= " + condition.TextValue,
        EvidenceRuleOperator.NotEquals => "≠ " + condition.TextValue,
        EvidenceRuleOperator.GreaterThan => "> " + Number(condition.NumericValue),
        EvidenceRuleOperator.GreaterThanOrEqual => "≥ " + Number(condition.NumericValue),
        EvidenceRuleOperator.LessThan => "< " + Number(condition.NumericValue),
        EvidenceRuleOperator.LessThanOrEqual => "≤ " + Number(condition.NumericValue),
        _ => ""
    };
    /// <summary>
    /// A numeric value takes priority over text, and a unit is appended after a space, for example
    /// 15 with unit "ms" gives "15 ms".
    /// </summary>
    private static string Observed(EvidenceFact fact) => fact.NumericValue is { } number
        ? Number(number) + (string.IsNullOrWhiteSpace(fact.Unit) ? "" : " " + fact.Unit)
        : string.IsNullOrWhiteSpace(fact.TextValue) ? "Не измерено" : fact.TextValue;
    /// <summary>
    /// The invariant culture keeps the decimal point stable across locales: 0.5 prints as "0.5" and
    /// 1073741824 as "1073741824".
    /// </summary>
    private static string Number(double? number) => number?.ToString("G", CultureInfo.InvariantCulture) ?? "Не измерено";
}
