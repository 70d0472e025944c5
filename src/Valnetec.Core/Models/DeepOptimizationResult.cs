/*
 * Reports whether an admin change succeeded, with a short summary and a list of detail lines under
 * snake_case JSON names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Valnetec.Core.Models;

/// <summary>
/// Outcome of Deep Admin administrative modifications.
/// </summary>
public sealed record DeepOptimizationResult
{
    [JsonPropertyName("succeeded")]
    public bool Succeeded { get; init; }

    [JsonPropertyName("summary")]
    public string Summary { get; init; } = "";

    [JsonPropertyName("details")]
    public IReadOnlyList<string> Details { get; init; } = [];
}
