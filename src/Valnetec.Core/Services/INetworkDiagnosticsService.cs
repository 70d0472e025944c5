/*
 * Runs one network probe for a request and reports progress as text messages.
 */
using Valnetec.Core.Models;

namespace Valnetec.Core.Services;

public interface INetworkDiagnosticsService
{
    Task<NetworkProbeResult> RunAsync(
        NetworkProbeRequest request,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default);
}
