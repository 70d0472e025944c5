/*
 * Pairing between a device and a Telegram user: identity, key and pairing time are fixed at
 * creation, while linked email, last-seen time and active flag stay mutable.
 */
namespace Valnetec.Core.Models;

public sealed class DevicePairingRecord
{
	public string DeviceId { get; init; } = "";
	public string DeviceName { get; init; } = "";
	public string PairingKey { get; init; } = "";
	public long TelegramUserId { get; init; }
	public string? LinkedEmail { get; set; }
	public DateTime PairedAtUtc { get; init; } = DateTime.UtcNow;
	public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
	public bool IsActive { get; set; } = true;
}
