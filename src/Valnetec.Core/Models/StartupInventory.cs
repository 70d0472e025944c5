/*
 * Describes startup items and pairs a list of them with collector statuses. The JsonIgnore
 * attribute keeps the fixed CanChange flag out of System.Text.Json output.
 */
using System.Text.Json.Serialization;

namespace Valnetec.Core.Models;

public sealed record StartupEntry
{
    public string Name { get; init; } = "";
    public string Command { get; init; } = "";
    public string Location { get; init; } = "";
    public string Scope { get; init; } = "";
    /// <summary>
    /// Nullable, so an unknown enabled state stays distinct from false.
    /// </summary>
    public bool? IsEnabled { get; init; }
    public string? Publisher { get; init; }
    public string Impact { get; init; } = "Не измерено";
    public string Kind { get; init; } = "Не определено";
    public string? Trigger { get; init; }
    public string? Detail { get; init; }
    public bool IsManagedOrProtected { get; init; }

    // Prototype must not imply that it can disable or remove an item.
    [JsonIgnore]
    public bool CanChange => false;
}

/// <summary>
/// Positional record whose Entries and Collectors are set only through its constructor.
/// </summary>
public sealed record StartupInventory(
    IReadOnlyList<StartupEntry> Entries,
    IReadOnlyList<CollectorStatus> Collectors);
