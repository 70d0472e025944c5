/*
 * Immutable request pairing a Telegram user ID with a sync code; the username defaults to null.
 */
namespace Valnetec.Core.Models
{
  public sealed record TelegramLinkInitiateRequest(
      long TelegramUserId,
      string SyncCode,
      string? TelegramUsername = null
  );
}
