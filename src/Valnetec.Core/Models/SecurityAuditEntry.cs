/*
 * Audit log entry whose identity, origin and command are fixed at creation, while Status (starting
 * at Queued) and Details can change afterward.
 */
namespace Valnetec.Core.Models;

public sealed class SecurityAuditEntry
{
	public Guid Id { get; init; } = Guid.NewGuid();

	public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;

	public string Source { get; init; } = "Telegram";

	public long? UserId { get; init; }

	public string? DeviceId { get; init; }

	public string? ClientIp { get; init; }

	public string Command { get; init; } = "";

	public string Status { get; set; } = "Queued";

	public string Details { get; set; } = "";
}
