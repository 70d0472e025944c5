/*
 * Immutable result with success and message; the device fields default to null and the
 * desktop-confirmation flag defaults to true.
 */
namespace Valnetec.Core.Models
{
  public sealed record TelegramLinkInitiateResponse(
      bool Success,
      string Message,
      string? DeviceId = null,
      string? DeviceName = null,
      bool RequiresDesktopConfirmation = true
  );
}
