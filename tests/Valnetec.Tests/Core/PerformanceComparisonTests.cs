using Valnetec.Core.Models;
using Valnetec.Core.Performance;
using Valnetec.Core.Services;

namespace Valnetec.Tests.Core;

public sealed class PerformanceComparisonTests
{
    private static readonly PerformancePassportContext Machine = PerformancePassportBuilder.CreateContext(CoreScans.Desktop());

    private static PerformanceMetric Fps(double? value, string source = "PresentMon") => new()
    {
        Id = "fps.average", Name = "Средний FPS", Kind = PerformanceMetricKind.AverageFps, Value = value, Unit = "fps",
        Direction = PerformanceMetricDirection.HigherIsBetter, Availability = CollectorAvailability.Available, Source = source,
        MinimumMeaningfulChangePercent = 25
    };

    private static PerformancePassport Passport(params PerformanceMetric[] metrics) => new() { Context = Machine, Metrics = metrics };

    private static PerformanceMetricComparison Single(PerformancePassport before, PerformancePassport after) =>
        Assert.Single(new PerformanceComparisonService().Compare(before, after).Metrics);

    [Fact]
    public void TwoScansOfOneMachineRateTheCpuDropAndLeaveUnchangedMetricsWithinNoise()
    {
        var builder = new PerformancePassportBuilder();
        var before = builder.FromScanReport(CoreScans.Desktop(cpu: 40), name: "До");
        var after = builder.FromScanReport(CoreScans.Desktop(cpu: 30), name: "После");
        IPerformanceComparisonService service = new PerformanceComparisonService();

        var comparison = service.Compare(before, after);

        Assert.Equal(PerformanceComparisonDisposition.Comparable, comparison.Disposition);
        var metrics = comparison.Metrics.ToDictionary(m => m.MetricId);
        var cpu = metrics["cpu.usage"];
        Assert.Equal((MetricComparisonVerdict.Improved, -10d, -25d), (cpu.Verdict, cpu.AbsoluteDelta, cpu.PercentDelta));
        Assert.Equal(MetricComparisonVerdict.WithinNoise, metrics["memory.usage_percent"].Verdict);
        Assert.Equal(MetricComparisonVerdict.WithinNoise, metrics["disk.c.free"].Verdict);
        Assert.Equal(MetricComparisonVerdict.Inconclusive, metrics["gpu.nvidia-geforce-rtx-3070.usage"].Verdict);
        Assert.Equal(["cpu.usage"], comparison.Metrics.Where(m => m.Verdict == MetricComparisonVerdict.Improved).Select(m => m.MetricId));
        Assert.Equal("Подтверждённые метрики: улучшений 1, ухудшений 0, в пределах шума 6.", comparison.Summary);

        var self = service.Compare(before, before);
        Assert.Equal(PerformanceComparisonDisposition.NeedsVerification, self.Disposition);
        Assert.All(self.Metrics, m => Assert.Equal(MetricComparisonVerdict.Inconclusive, m.Verdict));
        Assert.Contains("Нужны два разных паспорта: один до изменения и один после него.", self.Limitations);
    }

    [Fact]
    public void ThresholdBoundsAreInclusiveAndDirectionDecidesWhatIsBetter()
    {
        Assert.Equal(MetricComparisonVerdict.Improved, Single(Passport(Fps(80)), Passport(Fps(100))).Verdict);
        Assert.Equal(MetricComparisonVerdict.Regressed, Single(Passport(Fps(80)), Passport(Fps(60))).Verdict);
        Assert.Equal(MetricComparisonVerdict.WithinNoise, Single(Passport(Fps(80)), Passport(Fps(62))).Verdict);
        // Without a declared noise band any change counts, but an unchanged value stays neutral.
        var noBand = Fps(80) with { MinimumMeaningfulChangePercent = 0 };
        Assert.Equal(MetricComparisonVerdict.Improved, Single(Passport(noBand), Passport(noBand with { Value = 81 })).Verdict);
        Assert.Equal(MetricComparisonVerdict.Regressed, Single(Passport(noBand), Passport(noBand with { Value = 79 })).Verdict);
        Assert.Equal(MetricComparisonVerdict.WithinNoise, Single(Passport(noBand), Passport(noBand)).Verdict);

        var frameTime = Fps(12.5) with { Id = "frametime.p99", Kind = PerformanceMetricKind.P99FrameTimeMilliseconds, Unit = "ms", Direction = PerformanceMetricDirection.LowerIsBetter };
        Assert.Equal(MetricComparisonVerdict.Improved, Single(Passport(frameTime), Passport(frameTime with { Value = 9 })).Verdict);
    }

    [Fact]
    public void MetricsWithoutTwoMatchingMeasurementsStayInconclusive()
    {
        Assert.Equal(MetricComparisonVerdict.Inconclusive, Single(Passport(Fps(0)), Passport(Fps(90))).Verdict);
        Assert.Equal(MetricComparisonVerdict.Inconclusive, Single(Passport(Fps(80)), Passport(Fps(100, "CapFrameX"))).Verdict);
        Assert.Equal(MetricComparisonVerdict.Inconclusive, Single(Passport(Fps(80)), Passport(Fps(null))).Verdict);
        Assert.Equal(MetricComparisonVerdict.Inconclusive, Single(Passport(Fps(80)), Passport(Fps(100) with { Unit = "ms" })).Verdict);
        Assert.Equal(MetricComparisonVerdict.Inconclusive, Single(Passport(Fps(80)), Passport(Fps(100), Fps(100) with { Id = "FPS.Average" })).Verdict);
        var oneSided = Single(Passport(Fps(80)), Passport());
        Assert.Equal((MetricComparisonVerdict.Inconclusive, 80d, (double?)null), (oneSided.Verdict, oneSided.Before, oneSided.After));

        Assert.Equal("Условия совпадают, но измерения не позволяют оценить эффект.",
            new PerformanceComparisonService().Compare(Passport(Fps(0)), Passport(Fps(80))).Summary);
    }

    [Fact]
    public void UndeclaredContextDifferencesMakePassportsIncompatibleAndUnknownContextNeedsVerification()
    {
        var other = PerformancePassportBuilder.CreateContext(CoreScans.Desktop(cpuName: "Intel Core i7-12700K"));
        var before = Passport(Fps(80));
        var after = Passport(Fps(100)) with { Context = other };
        var service = new PerformanceComparisonService();

        var incompatible = service.Compare(before, after);
        Assert.Equal(PerformanceComparisonDisposition.Incompatible, incompatible.Disposition);
        Assert.Equal(ComparisonConditionState.Mismatch, incompatible.Conditions.Single(c => c.Dimension == ComparisonDimension.Device).State);
        Assert.Equal(MetricComparisonVerdict.Inconclusive, Assert.Single(incompatible.Metrics).Verdict);
        Assert.Equal("Паспорта несовместимы: результат не приписывается изменению.", incompatible.Summary);

        var declared = service.Compare(before, after, new PerformanceComparisonPolicy { AllowedDifferences = [ComparisonDimension.Device] });
        Assert.Equal(PerformanceComparisonDisposition.Comparable, declared.Disposition);
        Assert.Equal(ComparisonConditionState.AllowedDifference, declared.Conditions.Single(c => c.Dimension == ComparisonDimension.Device).State);

        var noDrivers = service.Compare(before, Passport(Fps(100)) with { Context = Machine with { DriverSetFingerprint = "" } },
            new PerformanceComparisonPolicy { AllowedDifferences = [ComparisonDimension.DriverSet] });
        Assert.Equal(PerformanceComparisonDisposition.NeedsVerification, noDrivers.Disposition);
    }

    [Fact]
    public void ScenarioDecidesWhichContextMustBeDeclared()
    {
        var game = Machine with { TargetId = "cs2.exe", WorkloadId = "dust2-route", DisplayConfiguration = "2560x1440@165", PowerMode = "Высокая производительность" };
        var service = new PerformanceComparisonService();
        PerformancePassport Game(PerformancePassportContext context, double fps) => Passport(Fps(fps)) with { Scenario = PerformanceScenarioKind.Game, Context = context };

        Assert.Equal(PerformanceComparisonDisposition.Comparable, service.Compare(Game(game, 80), Game(game, 100)).Disposition);
        Assert.Equal(PerformanceComparisonDisposition.NeedsVerification,
            service.Compare(Game(game, 80), Game(game with { DisplayConfiguration = null }, 100)).Disposition);
        Assert.Equal(PerformanceComparisonDisposition.Incompatible,
            service.Compare(Game(game, 80), Game(game with { TargetId = "valorant.exe" }, 100)).Disposition);

        // Capacity figures of a general system run need the same protocol and repeated, consistent samples.
        var capacity = Fps(1200) with { Id = "ocr.capacity", Kind = PerformanceMetricKind.Capacity, Unit = "pages/h" };
        var protocol = Machine with { WorkloadId = "ocr-batch", PowerMode = "Сбалансированная", MeasurementProtocolId = "ocr-v2", MeasurementSampleCount = 5 };
        PerformancePassport General(PerformancePassportContext context, double value) => Passport(capacity with { Value = value }) with { Scenario = PerformanceScenarioKind.General, Context = context };
        var single = service.Compare(General(protocol, 1200), General(protocol, 1500));
        Assert.Equal(ComparisonConditionState.Missing, single.Conditions.Single(c => c.Dimension == ComparisonDimension.Repeatability).State);
        Assert.Equal(PerformanceComparisonDisposition.NeedsVerification, single.Disposition);
        var repeated = protocol with { MeasurementReliability = MeasurementReliability.RepeatedAndConsistent };
        Assert.Equal(MetricComparisonVerdict.Improved, Assert.Single(service.Compare(General(repeated, 1200), General(repeated, 1500)).Metrics).Verdict);
    }
}
