/*
 * Derives findings from a system snapshot together with the startup entries and drivers.
 */
using Valnetec.Core.Models;

namespace Valnetec.Core.Services;

public interface IRuleEngine
{
    IReadOnlyList<Finding> Evaluate(
        SystemSnapshot snapshot,
        IReadOnlyList<StartupEntry> startupEntries,
        IReadOnlyList<DriverEntry> drivers);
}
