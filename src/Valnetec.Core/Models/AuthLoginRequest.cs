/*
 * Carries login email and password; the device ID, name and hardware fingerprint are optional and
 * default to null.
 */
using System.Text.Json.Serialization;

namespace Valnetec.Core.Models;

public sealed record AuthLoginRequest(
    string Email,
    string Password,
    string? DeviceId = null,
    string? DeviceName = null,
    string? HardwareFingerprint = null);
