namespace Valnetec.Core.Models;

/// <summary>
/// Aktivierung anfordern. DeviceId wird vom Client erzeugt.
/// </summary>
public sealed record ActivateLicenseRequest(
    string Code,
    string DeviceId,
    string DeviceName,
    string ClientVersion,
    Guid RequestId);

/// <summary>
/// Antwort auf Aktivierung. Token ist ein signierter Envelope.
/// ServerUtc ist die Zeit des Servers.
/// </summary>
public sealed record LicenseTokenResponse(
    SignedEnvelope Token,
    DateTimeOffset ServerUtc);

/// <summary>
/// Device-bound request. Records compare by value, so only RequestId tells apart two requests for
/// the same device.
/// </summary>
public sealed record LicenseDeviceRequest(
    string DeviceId,
    Guid RequestId);

/// <summary>
/// Refresh of a cached grant; the token itself travels as the bearer header, so the body names only
/// the device and the client that asks.
/// </summary>
public sealed record LicenseRefreshRequest(
    string DeviceId,
    string DeviceName,
    string ClientVersion);

/// <summary>
/// ReportSha256 defaults to null, so runs without a report may omit it.
/// </summary>
public sealed record OneTimeRequest(
    string DeviceId,
    Guid RunId,
    Guid RequestId,
    string? ReportSha256 = null);
