using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Valnetec.Core.Models;

/// <summary>
/// Выводы диагностики (<see cref="Finding"/>) - результат анализа правил.
/// </summary>
public sealed record Finding
{
    /// <summary>
    /// Уникальный идентификатор вывода.
    /// </summary>
    public string Id { get; init; } = "";

    /// <summary>
    /// Версия правила диагностики.
    /// </summary>
    public int RuleVersion { get; init; } = 1;

    /// <summary>
    /// Заголовок вывода.
    /// </summary>
    public string Title { get; init; } = "";

    /// <summary>
    /// Описание вывода.
    /// </summary>
    public string Description { get; init; } = "";

    /// <summary>
    /// Категория вывода.
    /// </summary>
    public string Category { get; init; } = "";

    /// <summary>
    /// Серьёзность вывода.
    /// </summary>
    public FindingSeverity Severity { get; init; }

    /// <summary>
    /// Уверенность в выводе.
    /// </summary>
    public FindingConfidence Confidence { get; init; }

    /// <summary>
    /// Улики, подтверждающие вывод.
    /// </summary>
    public IReadOnlyList<EvidenceItem> Evidence { get; init; } = Array.Empty<EvidenceItem>();

    /// <summary>
    /// Рекомендация пользователю.
    /// </summary>
    public string Recommendation { get; init; } = "";
}
