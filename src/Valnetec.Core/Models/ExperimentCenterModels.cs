namespace Valnetec.Core.Models;

/// <summary>
/// Invalid differs from Inconclusive: the experiment itself cannot support a verdict.
/// </summary>
public enum ExperimentOutcome
{
    Supported,
    Rejected,
    Inconclusive,
    Invalid
}

/// <summary>
/// Members follow the experiment lifecycle order; RolledBack, Abandoned and Invalidated end it.
/// </summary>
public enum ExperimentStatus
{
    Draft,
    BaselineCaptured,
    ChangeApplied,
    FollowUpCaptured,
    Evaluated,
    RolledBack,
    Abandoned,
    Invalidated
}

/// <summary>
/// One declared change of an experiment; Id must be unique within the experiment.
/// </summary>
public sealed record ExperimentChange
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
}

/// <summary>
/// Verdict of an evaluated experiment with the comparison it rests on.
/// </summary>
public sealed record ExperimentEvaluation
{
    public ExperimentOutcome Outcome { get; init; }
    public PerformanceComparison Comparison { get; init; } = new();
    public string Conclusion { get; init; } = "";
    public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
}
