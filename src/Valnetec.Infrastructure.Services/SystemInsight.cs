namespace Valnetec.Infrastructure.Services;

/// <summary>Constat sur l'état du système, avec son niveau, ses éléments probants et une recommandation.</summary>
public sealed record SystemInsight(
    string Id,
    InsightLevel Level,
    string Title,
    string Evidence,
    string Recommendation);
