namespace Valnetec.Core.Models;

/// <summary>
/// Partial means some readings arrived and others did not.
/// </summary>
public enum CollectorAvailability
{
    Available,
    Partial,
    Unavailable
}
