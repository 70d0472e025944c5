/*
 * Immutable description of one proposed optimization step: its kind, display texts, before and
 * after states, expected impact, restart need, default selection, recoverable bytes, and rollback
 * support, which defaults to true.
 */
namespace Valnetec.Core.Models;

public sealed record OptimizationAction
{
    public string Id { get; init; } = "";
    public OptimizationActionKind Kind { get; init; }
    public string Title { get; init; } = "";
    public string Description { get; init; } = "";
    public string Before { get; init; } = "";
    public string After { get; init; } = "";
    public string Impact { get; init; } = "";
    public bool SupportsRollback { get; init; } = true;
    public bool RequiresRestart { get; init; }
    public bool SelectedByDefault { get; init; }
    public long RecoverableBytes { get; init; }
}
