/*
 * Records that describe how optimization actions ran. Each history entry holds one action's
 * status, its before and after state, whether a restart is needed, and its byte counts. An
 * operation result groups those entries under one operation id and works out overall success from
 * their statuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Valnetec.Core.Models;

public sealed record ActionHistoryEntry
{
    public Guid Id { get; init; }
    public Guid OperationId { get; init; }
    public string ActionId { get; init; } = "";
    public string Title { get; init; } = "";
    public OptimizationActionKind Kind { get; init; }
    public DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset UpdatedAt { get; init; }
    public ActionExecutionStatus Status { get; init; }
    public string Before { get; init; } = "";
    public string After { get; init; } = "";
    public string Detail { get; init; } = "";
    /// <summary>
    /// Derived from Status alone, so it changes whenever a new record is built with a different
    /// status.
    /// </summary>
    public bool CanRollback => Status is ActionExecutionStatus.Applied or ActionExecutionStatus.RecoveryRequired;
    public bool RequiresRestart { get; init; }
    public long RecoverableBytes { get; init; }
    public long RecoveredBytes { get; init; }
}

public sealed record ActionOperationResult
{
    public Guid OperationId { get; init; }
    public IReadOnlyList<ActionHistoryEntry> Actions { get; init; } = [];
    public bool WasCancelled { get; init; }
    /// <summary>
    /// This is false for an empty list. One Applied entry plus one RolledBack entry gives true, but
    /// any other status in the list gives false.
    /// </summary>
    public bool Succeeded => Actions.Count > 0 && Actions.All(x => x.Status is ActionExecutionStatus.Applied or ActionExecutionStatus.RolledBack);
    public string Summary { get; init; } = "";
}
