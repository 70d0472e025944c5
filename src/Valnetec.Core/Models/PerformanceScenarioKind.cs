/*
 * Scenario a measurement belongs to; System is the zero value and so the default.
 */
namespace Valnetec.Core.Models;

public enum PerformanceScenarioKind
{
    System,
    Game,
    Startup,
    Storage,
    Network,
    Stability,
    Thermal,
    Launch,
    Diagnostics,
    General
}
