using System;

namespace Valnetec.Core.Models;

/// <summary>
/// Represents a security login event telemetry record for cloud auditing.
/// Matches the { telegramUserId?, machineName, userName, timestampUtc } schema.
/// </summary>
public sealed record SecurityLoginAlertRecord(
    long? TelegramUserId,
    string MachineName,
    string UserName,
    DateTime TimestampUtc,
    string? DeviceId = null,
    string? Email = null
);
