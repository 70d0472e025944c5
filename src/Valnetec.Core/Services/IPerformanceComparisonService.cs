/*
 * Compares a before passport with an after passport; a null policy leaves the rules to the
 * implementation.
 */
using Valnetec.Core.Models;

namespace Valnetec.Core.Services;

public interface IPerformanceComparisonService
{
    PerformanceComparison Compare(
        PerformancePassport before,
        PerformancePassport after,
        PerformanceComparisonPolicy? policy = null);
}
