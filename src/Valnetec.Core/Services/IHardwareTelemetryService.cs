/*
 * Reads one hardware telemetry snapshot and supports cancellation.
 */
using Valnetec.Core.Models;

namespace Valnetec.Core.Services;

public interface IHardwareTelemetryService
{
    Task<HardwareTelemetrySnapshot> ReadAsync(CancellationToken cancellationToken = default);
}
