using Valnetec.Core.Models;
using Valnetec.Infrastructure.Services;

namespace Valnetec.Tests.Infrastructure;

public sealed class PresentMonCsvParserTests : IDisposable
{
    private const int Pid = 4242;
    private const string Header = "Application,ProcessID,SwapChainAddress,Runtime,SyncInterval,PresentFlags,AllowsTearing,PresentMode,Dropped,TimeInSeconds,MsBetweenPresents,MsBetweenDisplayChange,MsInPresentAPI";
    private readonly string _folder = Directory.CreateTempSubdirectory("valnetec-presentmon-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    private static string Row(string app, int pid, string chain, int dropped, double time, double present, double display) =>
        FormattableString.Invariant($"{app},{pid},{chain},DXGI,0,0,1,Hardware: Independent Flip,{dropped},{time:0.000},{present},{display},0.1");

    private IEnumerable<string> Capture(int displayedFrames, double[] slowFrames)
    {
        var lines = new List<string> { Header };
        var time = 0.0;
        // Two dropped frames of the main chain are not displayed frames.
        lines.Add(Row("\"My, Game.exe\"", Pid, "0x1A", 1, time, 9, 0));
        lines.Add(Row("\"My, Game.exe\"", Pid, "0x1A", 1, time, 9, 0));
        foreach (var display in Enumerable.Repeat(10.0, displayedFrames - slowFrames.Length).Concat(slowFrames))
        {
            time += display / 1000;
            lines.Add(Row("\"My, Game.exe\"", Pid, "0x1A", 0, time, 9, display));
            // Another process renders faster and more often; it must not count.
            lines.Add(Row("overlay.exe", 777, "0x3C", 0, time, 1, 1));
            lines.Add(Row("overlay.exe", 777, "0x3C", 0, time, 1, 1));
        }
        // A second chain of the same process has more presents but none displayed.
        for (var i = 0; i < displayedFrames + 50; i++) lines.Add(Row("\"My, Game.exe\"", Pid, "0x2B", 0, i * 0.005, 5, 0));
        var path = Path.Combine(_folder, $"capture-{displayedFrames}.csv");
        File.WriteAllLines(path, lines);
        return File.ReadLines(path);
    }

    [Fact]
    public void ParseMeasuresDisplayedFramesOfTheMainSwapChain()
    {
        // 198 displayed intervals: 195 of 10 ms and 30, 40, 50 ms.
        var result = PresentMonCsvParser.Parse(Capture(198, [30, 40, 50]), Pid);

        Assert.Equal(CollectorAvailability.Ok, result.Availability);
        Assert.Equal(("My, Game.exe", "0x1A", true, 198), (result.Application, result.SwapChain, result.IsDisplayTiming, result.Frames.Count));
        // Average FPS = 1000 / mean interval; 1% low = 1000 / mean of the slowest ceil(1%) = 2
        // intervals; p99 = nearest rank ceil(0.99 * 198) = 197th smallest interval.
        Assert.Equal(1000 / (2070.0 / 198), result.AverageFps!.Value, 6);
        Assert.Equal(1000 / 45.0, result.OnePercentLowFps!.Value, 6);
        Assert.Equal(40, result.P99FrameTimeMilliseconds);
    }

    [Fact]
    public void ShortCaptureIsDegradedWithoutOnePercentLow()
    {
        var result = PresentMonCsvParser.Parse(Capture(60, [25]), Pid);

        Assert.Equal(CollectorAvailability.Degraded, result.Availability);
        Assert.Null(result.OnePercentLowFps);
        Assert.Equal(1000 / (615.0 / 60), result.AverageFps!.Value, 6);
        Assert.Equal(CollectorAvailability.Unavailable, PresentMonCsvParser.Parse(Capture(60, [25]), 1).Availability);
    }
}
