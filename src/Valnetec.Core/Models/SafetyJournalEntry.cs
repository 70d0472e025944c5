using System;

namespace Valnetec.Core.Models;

/// <summary>
/// Represents a persistent audit journal entry for a single optimization action execution and its resulting registry delta.
/// </summary>
public sealed class SafetyJournalEntry
{
    /// <summary>Unique operation journal identifier.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Unique identifier of the optimization action.</summary>
    public string ActionId { get; init; } = "";

    /// <summary>Display title of the action.</summary>
    public string Title { get; init; } = "";

    /// <summary>UTC timestamp marking when the apply procedure began.</summary>
    public DateTime StartedUtc { get; init; } = DateTime.UtcNow;

    /// <summary>UTC timestamp marking when the apply procedure completed.</summary>
    public DateTime? CompletedUtc { get; set; }

    /// <summary>Execution state of the operation: "Pending", "Succeeded", "Blocked", or "Failed".</summary>
    public string State { get; set; } = "Pending";

    /// <summary>Registry path, service name, or container identification target key.</summary>
    public string Target { get; init; } = "";

    /// <summary>Pre-modification state serialized as a JSON string or Base64 token.</summary>
    public string? OriginalStateJson { get; init; }

    /// <summary>Post-modification resulting state serialized as a JSON string or Base64 token.</summary>
    public string? NewStateJson { get; set; }

    /// <summary>Whether this operation has an active and reversible undo capability.</summary>
    public bool UndoAvailable { get; init; } = true;

    /// <summary>Execution error description (populated when State is "Failed").</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Path of the individual detailed operation transaction log (.jsonl NDJSON audit trail file).</summary>
    public string? LogPath { get; set; }
}
