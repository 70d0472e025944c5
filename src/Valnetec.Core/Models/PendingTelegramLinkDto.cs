/*
 * Immutable record of a pending Telegram link that pairs a sync code and Telegram user with a
 * device, plus request and expiry timestamps.
 */
using System;

namespace Valnetec.Core.Models
{
  public sealed record PendingTelegramLinkDto(
      string SyncCode,
      long TelegramUserId,
      string? TelegramUsername,
      string DeviceId,
      string DeviceName,
      DateTime RequestedAtUtc,
      DateTime ExpiresAtUtc
  );
}
