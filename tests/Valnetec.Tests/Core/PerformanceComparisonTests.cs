/*
 * Tests how two performance passports are compared: metric by metric into Improved, Regressed,
 * WithinNoise or Inconclusive verdicts, and as a whole into a disposition that depends on whether
 * the captured contexts match. Most cases go through the Fps, Passport and Verdict helpers, which
 * share one machine context built from the default desktop scan. That way only the metric or
 * context field under test differs between the two sides. One static service instance is reused by
 * every case.
 */
using Valnetec.Core.Models;
using Valnetec.Core.Performance;
using Valnetec.Core.Services;
using static Valnetec.Core.Models.MetricComparisonVerdict;
using static Valnetec.Core.Models.PerformanceComparisonDisposition;
using static Valnetec.Core.Models.ComparisonConditionState;

namespace Valnetec.Tests.Core;

public sealed class PerformanceComparisonTests
{
    private static readonly PerformancePassportContext Machine = PerformancePassportBuilder.CreateContext(CoreScans.Desktop());
    private static readonly PerformanceComparisonService Service = new();

    /// <summary>
    /// Every FPS metric declares a 25% noise band and higher-is-better, so its verdict depends on
    /// how far the value moves relative to the before value. The source has a default so that a
    /// test can pass another one and break the match.
    /// </summary>
    private static PerformanceMetric Fps(double? value, string source = "PresentMon") => new()
    {
        Id = "fps.average", Kind = PerformanceMetricKind.AverageFps, Value = value, Unit = "fps", Direction = PerformanceMetricDirection.HigherIsBetter,
        Availability = CollectorAvailability.Available, Source = source, MinimumMeaningfulChangePercent = 25
    };

    private static PerformancePassport Passport(params PerformanceMetric[] metrics) => new() { Context = Machine, Metrics = metrics };

    /// <summary>
    /// Passing null builds a before passport with no metrics. Assert.Single then checks that the
    /// comparison still reports exactly one metric, the one present only in the after passport.
    /// </summary>
    private static MetricComparisonVerdict Verdict(PerformanceMetric? before, PerformanceMetric after) =>
        Assert.Single(Service.Compare(before is null ? Passport() : Passport(before), Passport(after)).Metrics).Verdict;

    [Fact]
    public void TwoScansOfOneMachineRateTheCpuDropAndLeaveUnchangedMetricsWithinNoise()
    {
        var builder = new PerformancePassportBuilder();
        var before = builder.FromScanReport(CoreScans.Desktop(cpu: 40), name: "До");
        var after = builder.FromScanReport(CoreScans.Desktop(cpu: 30), name: "После");
        IPerformanceComparisonService service = new PerformanceComparisonService();

        var comparison = service.Compare(before, after);

        Assert.Equal(Comparable, comparison.Disposition);
        var metrics = comparison.Metrics.ToDictionary(m => m.MetricId);
        // The drop from 40 to 30 gives an absolute delta of −10 and a percent delta of −10 / 40 =
        // −25%. It counts as Improved, so CPU usage is rated with lower values as better.
        Assert.Equal((Improved, -10d, -25d), (metrics["cpu.usage"].Verdict, metrics["cpu.usage"].AbsoluteDelta, metrics["cpu.usage"].PercentDelta));
        Assert.Equal(WithinNoise, metrics["memory.usage_percent"].Verdict);
        Assert.Equal(["cpu.usage"], comparison.Metrics.Where(m => m.Verdict == Improved).Select(m => m.MetricId));
        // The three counts total seven, while a default desktop passport carries eight metrics,
        // one of them a GPU load metric with no value.
        Assert.Equal("Подтверждённые метрики: улучшений 1, ухудшений 0, в пределах шума 6.", comparison.Summary);

        // Comparing a passport with itself is not accepted as evidence: the disposition drops to
        // NeedsVerification and every metric stays Inconclusive even though all values match.
        var self = service.Compare(before, before);
        Assert.Equal(NeedsVerification, self.Disposition);
        Assert.All(self.Metrics, m => Assert.Equal(Inconclusive, m.Verdict));
        Assert.Contains("Нужны два разных паспорта: один до изменения и один после него.", self.Limitations);
    }

    [Fact]
    public void ThresholdBoundsAreInclusiveAndAnUnchangedValueIsNeverAVerdict()
    {
        // With the 25% band the bounds are inclusive. 80 → 100 is exactly +25% and counts as
        // Improved, and 80 → 60 is exactly −25% and counts as Regressed. 80 → 62 is −22.5% and
        // stays WithinNoise.
        Assert.Equal(Improved, Verdict(Fps(80), Fps(100)));
        Assert.Equal(Regressed, Verdict(Fps(80), Fps(60)));
        Assert.Equal(WithinNoise, Verdict(Fps(80), Fps(62)));

        // Without a declared noise band any change counts, but an unchanged value stays neutral.
        var noBand = Fps(80) with { MinimumMeaningfulChangePercent = 0 };
        // 80 → 81 is only +1.25%, yet with a zero band it is Improved.
        Assert.Equal(Improved, Verdict(noBand, noBand with { Value = 81 }));
        Assert.Equal(WithinNoise, Verdict(noBand, noBand));
    }

    [Fact]
    public void MetricsWithoutTwoMatchingMeasurementsStayInconclusive()
    {
        // A before value of 0 gives no base for a percent change, so 0 → 90 stays Inconclusive.
        // The following checks break the match by source, by a missing after value, by unit and by
        // a metric absent before.
        Assert.Equal(Inconclusive, Verdict(Fps(0), Fps(90)));
        Assert.Equal(Inconclusive, Verdict(Fps(80), Fps(100, "CapFrameX")));
        Assert.Equal(Inconclusive, Verdict(Fps(80), Fps(null)));
        Assert.Equal(Inconclusive, Verdict(Fps(80), Fps(100) with { Unit = "ms" }));
        Assert.Equal(Inconclusive, Verdict(null, Fps(100)));
        // When the contexts match but no metric yields a verdict, the summary says so instead of
        // giving counts.
        Assert.Equal("Условия совпадают, но измерения не позволяют оценить эффект.", Service.Compare(Passport(Fps(0)), Passport(Fps(80))).Summary);
    }

    [Fact]
    public void ContextDecidesComparability()
    {
        var before = Passport(Fps(80));
        // Only the CPU name differs from the shared machine context, which changes the device part
        // of the context.
        var after = Passport(Fps(100)) with { Context = PerformancePassportBuilder.CreateContext(CoreScans.Desktop(cpuName: "Intel Core i7-12700K")) };

        var incompatible = Service.Compare(before, after);
        Assert.Equal(Incompatible, incompatible.Disposition);
        Assert.Equal(Mismatch, incompatible.Conditions.Single(c => c.Dimension == ComparisonDimension.Device).State);
        // Declaring Device as an allowed difference turns the Mismatch into AllowedDifference and
        // lets the metric verdict through, so 80 → 100 is again Improved.
        var declared = Service.Compare(before, after, new() { AllowedDifferences = [ComparisonDimension.Device] });
        Assert.Equal(AllowedDifference, declared.Conditions.Single(c => c.Dimension == ComparisonDimension.Device).State);
        Assert.Equal(Improved, Assert.Single(declared.Metrics).Verdict);
        // A declared difference cannot stand in for a value that was never measured.
        Assert.Equal(NeedsVerification, Service.Compare(before, Passport(Fps(100)) with
        {
            Context = Machine with { DriverSetFingerprint = "" }
        }, new() { AllowedDifferences = [ComparisonDimension.DriverSet] }).Disposition);

        // A game run must name the same target, route, display and power mode.
        var game = Machine with { TargetId = "cs2.exe", WorkloadId = "dust2-route", DisplayConfiguration = "2560x1440@165", PowerMode = "Высокая производительность" };
        // Each call gets a new Id, so comparing Game(game) with Game(game) pairs two distinct
        // passports. Comparing one passport with itself would end in NeedsVerification, as the
        // first test showed.
        PerformancePassport Game(PerformancePassportContext context) => before with { Id = Guid.NewGuid(), Scenario = PerformanceScenarioKind.Game, Context = context };
        Assert.Equal(Comparable, Service.Compare(Game(game), Game(game)).Disposition);
        // A missing display value only needs verification, while a different target is
        // Incompatible outright.
        Assert.Equal(NeedsVerification, Service.Compare(Game(game), Game(game with { DisplayConfiguration = null })).Disposition);
        Assert.Equal(Incompatible, Service.Compare(Game(game), Game(game with { TargetId = "valorant.exe" })).Disposition);

        // A system capacity result needs the same power mode; declaring the difference cannot waive it.
        var system = Machine with { WorkloadId = "cinebench", MeasurementProtocolId = "r23", MeasurementSampleCount = 3, MeasurementReliability = MeasurementReliability.RepeatedAndConsistent, PowerMode = "Сбалансированная" };
        // The metric kind is switched to Capacity and the scenario to General, so the power-mode
        // rule for capacity results applies rather than the game rule.
        PerformancePassport Capacity(PerformancePassportContext context) => Passport(Fps(80) with { Kind = PerformanceMetricKind.Capacity }) with { Id = Guid.NewGuid(), Scenario = PerformanceScenarioKind.General, Context = context };
        Assert.Equal(Incompatible, Service.Compare(Capacity(system), Capacity(system with { PowerMode = "Высокая производительность" }),
            new() { AllowedDifferences = [ComparisonDimension.Power] }).Disposition);
    }
}
