/*
 * Immutable record for one cleanup category: its identity, availability, whether it can be
 * previewed or applied through a plan, and its scope and detail text.
 */
namespace Valnetec.Core.Models;

public sealed record SafeCleanupCategory
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public CollectorAvailability Availability { get; init; }
    public bool CanPreview { get; init; }
    public bool CanApplyThroughPlan { get; init; }
    public string Scope { get; init; } = "";
    public string Detail { get; init; } = "";
}
