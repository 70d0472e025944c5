namespace Valnetec.Infrastructure.Services;

/// <summary>
/// Classes d'événements système dont la présence indique une instabilité
/// (arrêt inattendu, plantage, erreur noyau ou matérielle, pression mémoire).
/// </summary>
public enum StabilityKind
{
    /// <summary>
    /// Members take their underlying values from this order, starting at 0. Reordering or inserting
    /// a member shifts these numbers, which changes any persisted or numerically compared
    /// StabilityKind value.
    /// </summary>
    UnexpectedShutdown,
    Bugcheck,
    Kernel,
    HardwareError,
    MemoryPressure,
}

/// <summary>Un événement système brut, horodaté et classé, tel qu'issu du journal.</summary>
public sealed record StabilityEvent(
    string LogName,
    string Provider,
    int EventId,
    DateTimeOffset OccurredAt,
    StabilityKind Kind,
    string Summary);

/// <summary>Synthèse d'un type d'instabilité sur la période (agrégation des événements).</summary>
public sealed record StabilityInsight(
    StabilityKind Kind,
    string Title,
    string Provider,
    int EventId,
    int Count,
    DateTimeOffset LastOccurredAt,
    string Summary,
    string Recommendation);

/// <summary>
/// Rapport de stabilité sur une période : événements bruts, synthèses,
/// résumé et notes.
/// </summary>
public sealed record StabilityReport(
    DateTimeOffset GeneratedAt,
    TimeSpan Period,
    IReadOnlyList<StabilityEvent> Events,
    IReadOnlyList<StabilityInsight> Insights,
    string Summary,
    IReadOnlyList<string> Notes);
