/*
 * Immutable request naming a device and Telegram user, with a flag choosing approval.
 */
namespace Valnetec.Core.Models
{
  public sealed record TelegramLinkConfirmRequest(
      string DeviceId,
      long TelegramUserId,
      bool Approve
  );
}
