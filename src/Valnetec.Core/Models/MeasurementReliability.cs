namespace Valnetec.Core.Models;

/// <summary>
/// Answers whether one measurement or a repeated set supports a conclusion.
/// </summary>
public enum MeasurementReliability
{
    /// <summary>No sample is available for the named metric.</summary>
    Unknown,
    /// <summary>A sample exists but no repeat is yet available.</summary>
    SingleObservation,
    /// <summary>Repeated observations exceed the declared stability thresholds.</summary>
    RepeatedButVariable,
    /// <summary>Repeated observations are complete and satisfy the declared stability thresholds.</summary>
    RepeatedAndConsistent
}
