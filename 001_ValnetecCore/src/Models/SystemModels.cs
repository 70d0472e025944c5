namespace Valnetec.Core.Models;

/// <summary>
/// Ordered from least to most severe.
/// </summary>
public enum FindingSeverity { Information, Warning, Critical }
public enum FindingConfidence { Confirmed, Probable, NeedsVerification }
