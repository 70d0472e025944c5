/*
 * Immutable result holding a success flag and message; the account defaults to null.
 */
namespace Valnetec.Core.Models
{
  public sealed record TelegramLinkConfirmResponse(
      bool Success,
      string Message,
      UserAccountDto? Account = null
  );
}
