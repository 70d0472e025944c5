/*
 * Builds the built-in evidence rules as data: each definition pairs a fact key and threshold with
 * the finding text, severity and confidence to report when its conditions hold. The definitions
 * are plain objects in the shape that EvidenceRuleEngine validates and evaluates, so thresholds
 * and texts can be changed here without touching the engine.
 */
using System.Collections.Generic;
using Valnetec.Core.Models;

namespace Valnetec.Core.Rules;

/// Специально безопасный набор правил: ни одно из них не задаёт TCP-твики и не выбирает игровой регион.
public static class EvidenceRuleCatalog
{
    /// <summary>
    /// Each call allocates a new array and new definition objects, so callers never share rule
    /// instances with each other.
    /// </summary>
    public static IReadOnlyList<EvidenceRuleDefinition> CreateDefault() => new[]
    {
        new EvidenceRuleDefinition
        {
            // The memory rule tests two facts together: usage of 90 percent or more (inclusive, so
            // exactly 90 qualifies) and available memory strictly below 1024.0 * 1024 * 1024 =
            // 1,073,741,824 bytes, so a reading of exactly 1 GiB does not satisfy the second
            // condition.
            Id = "MEMORY-PRESSURE-EVIDENCE-001",
            Version = 1,
            Category = "Память",
            Title = "Во время замера наблюдалось давление на оперативную память",
            Description = "Высокое использование RAM и малый остаток подтверждены одновременно. Это не доказывает постоянную нехватку памяти без длительной сессии.",
            Severity = FindingSeverity.Warning,
            ConfidenceWhenMatched = FindingConfidence.Confirmed,
            Recommendation = "Повторите замер в характерной нагрузке и проверьте процессы перед изменением настроек.",
            Conditions =
            [
                new EvidenceRuleCondition { Id = "usage", Title = "Использование RAM", FactKey = "memory.usage_percent", Operator = EvidenceRuleOperator.GreaterThanOrEqual, NumericValue = 90 },
                new EvidenceRuleCondition { Id = "available", Title = "Доступная RAM", FactKey = "memory.available_bytes", Operator = EvidenceRuleOperator.LessThan, NumericValue = 1024.0 * 1024 * 1024 }
            ]
        },
        new EvidenceRuleDefinition
        {
            Id = "NETWORK-JITTER-EVIDENCE-001",
            Version = 1,
            Category = "Сеть",
            Title = "Наблюдается нестабильная задержка сети",
            Description = "Измеренный джиттер выше порога для игровой сессии. Правило не устанавливает причину в Wi-Fi, провайдере или сервере.",
            Severity = FindingSeverity.Warning,
            ConfidenceWhenMatched = FindingConfidence.Confirmed,
            Recommendation = "Повторите проверку к тому же региону игры по Ethernet и Wi-Fi, не применяя глобальные TCP-твики.",
            Conditions =
            [
                new EvidenceRuleCondition { Id = "jitter", Title = "Джиттер", FactKey = "network.jitter_ms", Operator = EvidenceRuleOperator.GreaterThanOrEqual, NumericValue = 15 }
            ]
        }
    };
}
