/*
 * Immutable records naming a process by ID, name, window title and start time, and a capture
 * request with a 15-second, CSV-persisting default.
 */
namespace Valnetec.Core.Models;

public sealed record FpsProcess(
    int ProcessId,
    string Name,
    string WindowTitle,
    DateTimeOffset StartedAtUtc)
{
    /// <summary>
    /// Blank or whitespace titles drop the middle segment, e.g. "game · PID 42".
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(WindowTitle)
        ? $"{Name} · PID {ProcessId}"
        : $"{Name} · {WindowTitle} · PID {ProcessId}";
}

public sealed record FpsCaptureRequest(
    int ProcessId,
    DateTimeOffset ExpectedStartedAtUtc,
    int DurationSeconds = 15,
    bool PersistCsv = true);
