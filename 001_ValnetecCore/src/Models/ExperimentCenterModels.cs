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
