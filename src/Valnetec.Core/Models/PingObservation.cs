/*
 * One ping result by index and status; round-trip time is nullable when none was recorded.
 */
namespace Valnetec.Core.Models;

public sealed record PingObservation(int Index, string Status, long? RoundtripMilliseconds);
