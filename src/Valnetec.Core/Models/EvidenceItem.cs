/*
 * Immutable record tying a named value to the source it came from.
 */
namespace Valnetec.Core.Models;

public sealed record EvidenceItem(string Name, string Value, string Source);
