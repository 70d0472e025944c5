/*
 * Context dimensions checked when comparing two measurements, and the comparison's overall
 * disposition.
 */
namespace Valnetec.Core.Models;

public enum ComparisonDimension
{
    Device,
    OperatingSystem,
    Scenario,
    Target,
    Workload,
    MeasurementProtocol,
    Repeatability,
    Display,
    Power,
    DriverSet,
    Network,
    Configuration
}

public enum PerformanceComparisonDisposition
{
    Comparable,
    NeedsVerification,
    Incompatible
}
