/*
 * States an action passes through, from preparation to rollback or recovery.
 */
namespace Valnetec.Core.Models;

public enum ActionExecutionStatus
{
    Prepared,
    Applying,
    Applied,
    Failed,
    RollingBack,
    RolledBack,
    RecoveryRequired
}
