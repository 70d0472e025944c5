/*
 * Updates happen in three steps: check for an update, stage the update a manifest describes, then
 * install what was staged.
 */
using Valnetec.Core.Models;

namespace Valnetec.Core.Services;

public interface IUpdateService
{
    Task<UpdateCheckResult> CheckAsync(
        CancellationToken cancellationToken = default);

    Task<StagedUpdate> StageAsync(
        UpdateManifest manifest,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes the StagedUpdate returned by StageAsync, so staging comes first.
    /// </summary>
    Task<UpdateInstallResult> InstallStagedAsync(
        StagedUpdate update,
        CancellationToken cancellationToken = default);
}
