/*
 * Lists processes that can be monitored and captures frame rates for a request, with optional
 * progress.
 */
using Valnetec.Core.Models;

namespace Valnetec.Core.Services;

public interface IFpsMonitorService
{
    IReadOnlyList<FpsProcess> GetProcesses();
    Task<FpsCaptureResult> CaptureAsync(
        FpsCaptureRequest request,
        IProgress<FpsCaptureProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
