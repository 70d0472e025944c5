/*
 * Immutable record holding a collector's identity, availability state and detail text.
 */
namespace Valnetec.Core.Models;

public sealed record CollectorStatus(string Id, string Name, CollectorAvailability Status, string Detail);
