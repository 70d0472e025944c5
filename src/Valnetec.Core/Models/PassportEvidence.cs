namespace Valnetec.Core.Models;

/// <summary>
/// One source-backed statement in a passport or comparison: what was read, from where and how
/// completely.
/// </summary>
public sealed record PassportEvidence
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Value { get; init; } = "";
    public string Source { get; init; } = "";
    public CollectorAvailability Availability { get; init; }
    public string Detail { get; init; } = "";
}
