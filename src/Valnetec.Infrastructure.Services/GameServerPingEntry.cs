/*
 * Immutable record holding one game server's ping, jitter, packet-loss and status result.
 */
namespace Valnetec.Infrastructure.Services;

public sealed record GameServerPingEntry(
    string ServiceName,
    string TargetHost,
    double? PingMs,
    double? JitterMs,
    double PacketLossPercent,
    string Status);
