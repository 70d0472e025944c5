namespace Valnetec.Core.Models;

/// <summary>
/// Good is the zero value, so an unset severity reads as no problem.
/// </summary>
public enum AuditFindingSeverity
{
    Good,
    Warning,
    Critical
}
