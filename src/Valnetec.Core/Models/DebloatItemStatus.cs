/*
 * Describes one debloat item and whether it is applied.
 */
namespace Valnetec.Core.Models;

public sealed record DebloatItemStatus(
    string Key,
    string Title,
    string Description,
    bool IsApplied,
    bool IsSafe
);
