/*
 * Turns PresentMon capture lines into frame-time statistics for one process. Each line is split by
 * SplitCsv, and any line naming both ProcessID and MsBetweenPresents becomes the current header,
 * which maps column names to indexes for the rows after it. Rows before any header, or from other
 * processes, are skipped. Kept rows are grouped by swap chain, one chain is picked, and its
 * intervals give average FPS, 1% low and p99.
 */
using System.Globalization;
using System.Text;
using Valnetec.Core.Models;

namespace Valnetec.Infrastructure.Services;

/// <summary>Parses PresentMon CSV output and calculates FPS metrics from a capture file.</summary>
public static class PresentMonCsvParser
{
    public static FpsCaptureResult Parse(IEnumerable<string> lines, int processId)
    {
        Dictionary<string, int>? header = null;
        var rows = new List<(string Application, string SwapChain, double Time, double FrameTime, double? Display, bool Dropped)>();
        foreach (var original in lines)
        {
            var fields = SplitCsv(original);
            if (fields.Any(f => f.Equals("ProcessID", StringComparison.OrdinalIgnoreCase)) && fields.Any(f => f.Equals("MsBetweenPresents", StringComparison.OrdinalIgnoreCase)))
            {
                // Names match case-insensitively, and a repeated column name keeps its first
                // index.
                header = fields.Select((name, i) => (name, i)).GroupBy(f => f.name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().i, StringComparer.OrdinalIgnoreCase);
                continue;
            }

            if (header is null || !int.TryParse(Value("ProcessID"), out var pid) || pid != processId) continue;
            var frameTime = Number(Value("MsBetweenPresents"));
            // Number gives null for text that does not parse and for negative values, so this
            // skips those rows along with zero intervals.
            if (frameTime is not > 0) continue;
            var display = Number(Value("MsBetweenDisplayChange"));
            rows.Add((Value("Application"), Value("SwapChainAddress"), Number(Value("TimeInSeconds")) ?? 0, frameTime.Value, display is > 0 ? display : null, Value("Dropped") == "1"));

            string Value(string name)
            {
                // A missing column or a short row yields an empty string, which parses as null and
                // equals no expected value.
                if (!header!.TryGetValue(name, out var index) || index >= fields.Length) return "";
                return fields[index];
            }
        }

        // Prefer the swap chain with the most displayed frames, then the one with the most frames.
        var selected = rows.GroupBy(r => r.SwapChain).OrderByDescending(g => g.Count(r => !r.Dropped && r.Display is not null)).ThenByDescending(g => g.Count()).FirstOrDefault();
        if (selected is null) return new FpsCaptureResult { ProcessId = processId, Availability = CollectorAvailability.Unavailable, Detail = "Кадры не получены. Игра должна отрисовывать кадры во время захвата; проверьте выбранный PID и доступ ETW." };
        var displayRows = selected.Where(r => !r.Dropped && r.Display is not null).ToArray();
        // Display timing needs at least two shown frames. Otherwise every row in the chain,
        // dropped ones included, is timed by Present intervals.
        var useDisplay = displayRows.Length >= 2;
        var chosen = useDisplay ? displayRows : selected.ToArray();
        var frames = chosen.Select(Sample).ToArray();
        var sorted = frames.Select(f => f.FrameTimeMilliseconds).Order().ToArray();
        // This is the number of slowest frames in the 1% low, at least one. For example, 250
        // frames gives ceil(2.5) = 3.
        var low = Math.Max(1, (int)Math.Ceiling(sorted.Length * 0.01));
        // p99 is the nearest rank: 250 frames gives index ceil(247.5) - 1 = 247. With fewer than
        // 100 frames the result is Degraded and the 1% low is null.
        return new FpsCaptureResult
        {
            Availability = sorted.Length >= 100 ? CollectorAvailability.Ok : CollectorAvailability.Degraded,
            ProcessId = processId,
            Application = chosen[0].Application,
            SwapChain = selected.Key,
            Frames = frames,
            AverageFps = 1000 / sorted.Average(),
            OnePercentLowFps = sorted.Length < 100 ? null : 1000 / sorted.TakeLast(low).Average(),
            P99FrameTimeMilliseconds = sorted[(int)Math.Ceiling(sorted.Length * .99) - 1],
            IsDisplayTiming = useDisplay,
            Detail = $"ETW: {frames.Length} интервалов, одна основная swap chain. " + (useDisplay ? "FPS показанных кадров (MsBetweenDisplayChange). " : "FPS вызовов Present; время показа недоступно. ") + "1% low = 1000 / среднее медленнейшего 1% интервалов; p99 — ближайший ранг. " + (sorted.Length < 100 ? "Меньше 100 кадров: 1% low не вычисляется." : "Короткая запись не описывает всю игровую сессию.")
        };

        // Display is non-null here because useDisplay means only rows with a Display value were
        // chosen.
        FrameTimeSample Sample((string Application, string SwapChain, double Time, double FrameTime, double? Display, bool Dropped) r) => new(r.Time, useDisplay ? r.Display!.Value : r.FrameTime);
    }

    /// <summary>
    /// The invariant culture means a decimal point, not a comma, and only finite values of zero or
    /// more are returned.
    /// </summary>
    private static double? Number(string value) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) && double.IsFinite(n) && n >= 0 ? n : null;

    public static string[] SplitCsv(string line)
    {
        var result = new List<string>();
        var current = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            // A doubled quote inside a quoted field adds one literal quote. Any other quote
            // toggles quoted mode and is dropped.
            if (line[i] == '"') { if (quoted && i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; } else quoted = !quoted; }
            else if (line[i] == ',' && !quoted) { result.Add(current.ToString().Trim()); current.Clear(); }
            else current.Append(line[i]);
        }
        // The last field is always added, so an empty line yields one empty field.
        result.Add(current.ToString().Trim());
        return result.ToArray();
    }
}
