namespace Valnetec.Core.Models;

/// <summary>
/// Partial means some readings arrived and others did not. Limited means the source answered but
/// by design exposes less than the full picture, Degraded that results were cut or came from a
/// fallback, Ok a finished check with nothing to report, NotApplicable that the source does not
/// exist on this machine, AccessDenied that reading it was refused.
/// </summary>
public enum CollectorAvailability
{
    Available,
    Partial,
    Unavailable,
    Limited,
    Degraded,
    Ok,
    NotApplicable,
    AccessDenied
}
