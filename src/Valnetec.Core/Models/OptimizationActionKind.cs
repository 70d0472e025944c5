/*
 * Three kinds of optimization action: cleaning up a file, changing the power scheme and disabling
 * a startup entry.
 */
namespace Valnetec.Core.Models;

public enum OptimizationActionKind
{
    CleanupFile,
    PowerScheme,
    DisableStartup
}
