/*
 * Immutable observed fact whose factories fill either a numeric or a text value, leaving the other
 * unset.
 */
namespace Valnetec.Core.Models;

public sealed record EvidenceFact
{
    public string Key { get; init; } = "";
    public double? NumericValue { get; init; }
    public string TextValue { get; init; } = "";
    public string Unit { get; init; } = "";
    public string Source { get; init; } = "";
    public CollectorAvailability Availability { get; init; }
    /// <summary>
    /// Defaults to the UTC time at which each instance is constructed.
    /// </summary>
    public System.DateTimeOffset CapturedAt { get; init; } = System.DateTimeOffset.UtcNow;
    public string Detail { get; init; } = "";

    public static EvidenceFact Number(
        string key,
        double value,
        string unit,
        string source) =>
        new() { Key = key, NumericValue = value, Unit = unit, Source = source };

    /// <summary>
    /// Text facts keep NumericValue null and Unit empty.
    /// </summary>
    public static EvidenceFact Text(string key, string value, string source) =>
        new() { Key = key, TextValue = value, Source = source };
}
