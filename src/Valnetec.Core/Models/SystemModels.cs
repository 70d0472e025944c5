namespace Valnetec.Core.Models;

/// <summary>
/// Ordered from least to most severe. Ok marks a checked state that is fine, Low a minor point;
/// Information stays the zero value, so an unset severity reads as it did before.
/// </summary>
public enum FindingSeverity { Ok = -1, Information = 0, Low = 1, Warning = 2, Critical = 3 }
/// <summary>
/// Inferred marks a conclusion drawn by a rule from measured facts rather than read directly.
/// </summary>
public enum FindingConfidence { Confirmed, Probable, NeedsVerification, Inferred }
