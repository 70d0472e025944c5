/*
 * Samples the Windows GPU Engine counters for 3D engines and reduces them to one usage figure per
 * adapter, adding dedicated memory use where it can be read. ReadAsync opens a read-only counter
 * per listed instance, reads each once, waits 300 ms, reads again and passes the second values to
 * Aggregate. It then opens each adapter's memory counter using the adapter id that Aggregate
 * builds.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Valnetec.Infrastructure.Services;

public sealed record GpuEngineCounterReading(string Instance, double Percent);
public sealed record WddmGpuSample(
    string AdapterId,
    double ThreeDEngineUsagePercent,
    ulong? DedicatedMemoryUsedBytes);

public static partial class GpuCounterMath
{
    /// <summary>
    /// Matches names such as pid_42_luid_0x0_0x1A_phys_0_eng_3_engtype_3D, capturing LUID pair,
    /// physical index and engine number; engtype_3D must end the name or precede a # suffix.
    /// </summary>
    [GeneratedRegex(@"(?:^|_)luid_(?<luid>0x[0-9a-f]+_0x[0-9a-f]+)_phys_(?<phys>\d+).*?_eng_(?<engine>\d+)_engtype_3D(?:$|#)", RegexOptions.IgnoreCase)]
    private static partial Regex EnginePattern();

    public static IReadOnlyList<WddmGpuSample> Aggregate(IEnumerable<GpuEngineCounterReading> readings)
    {
        var totals = new Dictionary<(string Adapter, string Engine), double>();
        foreach (var reading in readings)
        {
            var match = EnginePattern().Match(reading.Instance);
            if (!match.Success || !double.IsFinite(reading.Percent) || reading.Percent < 0) continue;
            // Lower-casing the LUID merges names differing only in case; the result, e.g.
            // luid_0x0_0x1a_phys_0, is the instance name later used for GPU Adapter Memory.
            var adapter = "luid_" + match.Groups["luid"].Value.ToLowerInvariant() + "_phys_" + match.Groups["phys"].Value;
            var key = (adapter, match.Groups["engine"].Value);
            totals[key] = totals.GetValueOrDefault(key) + reading.Percent;
        }
        // Each engine's readings are summed, then an adapter reports its busiest engine: engine 0
        // at 30 and 25 plus engine 1 at 10 gives 55, and totals over 100 become 100. Empty input
        // yields an empty array.
        return totals.GroupBy(e => e.Key.Adapter).Select(g => new WddmGpuSample(g.Key, Math.Clamp(g.Max(e => e.Value), 0, 100), null)).ToArray();
    }
}

public sealed class WddmGpuCounterService
{
    public async Task<IReadOnlyList<WddmGpuSample>> ReadAsync(CancellationToken ct = default)
    {
        return await Task.Run(async () =>
        {
            var counters = new List<(string Instance, PerformanceCounter Counter)>();
            try
            {
                foreach (var name in new PerformanceCounterCategory("GPU Engine").GetInstanceNames().Where(n => n.Contains("engtype_3D", StringComparison.OrdinalIgnoreCase)))
                {
                    ct.ThrowIfCancellationRequested();
                    // The first read of a rate counter only sets its baseline. Instances that
                    // vanish after listing are skipped, and their counter is released.
                    PerformanceCounter? c = null;
                    try { c = new PerformanceCounter("GPU Engine", "Utilization Percentage", name, true); _ = c.NextValue(); counters.Add((name, c)); }
                    catch (InvalidOperationException) { c?.Dispose(); }
                }
                // Cancellation here escapes the catch filter below, but the finally still disposes
                // every counter.
                await Task.Delay(300, ct).ConfigureAwait(false);
                var readings = new List<GpuEngineCounterReading>();
                foreach (var (name, counter) in counters)
                { try { readings.Add(new(name, counter.NextValue())); } catch (InvalidOperationException) { } }
                return GpuCounterMath.Aggregate(readings).Select(sample =>
                {
                    try
                    {
                        using var memory = new PerformanceCounter("GPU Adapter Memory", "Dedicated Usage", sample.AdapterId, true);
                        var raw = memory.RawValue;
                        // A negative raw value becomes null instead of wrapping to a huge unsigned
                        // number.
                        return sample with { DedicatedMemoryUsedBytes = raw < 0 ? null : (ulong)raw };
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
                    {
                        return sample;
                    }
                }).ToArray();
            }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception) { return []; }
            finally { foreach (var (_, counter) in counters) counter.Dispose(); }
        }, ct).ConfigureAwait(false);
    }
}
