/*
 * Tests crash evidence collection and correlation. CollectAsync runs against a temporary folder
 * tree built by Dump, and the test reads both the per-source collector statuses and the retained
 * dump artifacts. Correlate gets hand-made events and artifacts to check the time window and
 * nearest-event pairing. Each test instance owns its own temporary folder, which Dispose deletes
 * with everything in it.
 */
using Valnetec.Core.Models;
using Valnetec.Infrastructure.Services;

namespace Valnetec.Tests.Infrastructure;

public sealed class CrashEvidenceServiceTests : IDisposable
{
    private static readonly DateTimeOffset T0 = new(2025, 5, 10, 20, 0, 0, TimeSpan.Zero);
    private readonly string _folder = Directory.CreateTempSubdirectory("valnetec-crash-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Writes 64 zero bytes under the temporary folder and sets the file's last-write time. The
    /// artifacts later report that time and are checked newest first.
    /// </summary>
    private string Dump(string folder, string name, DateTimeOffset writtenAt)
    {
        var path = Path.Combine(_folder, folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[64]);
        File.SetLastWriteTimeUtc(path, writtenAt.UtcDateTime);
        return path;
    }

    [Fact]
    public async Task CollectKeepsNewestDumpsPerFolderAndReportsEachSource()
    {
        // Four minidumps one hour apart, plus a newer text file that does not show up among the
        // artifacts.
        for (var i = 0; i < 4; i++) Dump("Minidump", $"0510{i}-01.dmp", T0.AddHours(i));
        Dump("Minidump", "notes.txt", T0.AddDays(1));
        var memory = Dump("Windows", "MEMORY.DMP", T0.AddMinutes(30));
        var service = new CrashEvidenceService(new CrashEvidenceLocations
        {
            MinidumpDirectory = Path.Combine(_folder, "Minidump"),
            MemoryDumpPath = memory,
            UserCrashDumpsDirectory = Path.Combine(_folder, "missing", "CrashDumps"),
            MaxArtifactsPerDirectory = 2,
            MaxFilesExaminedPerDirectory = 10
        });

        var inventory = await service.CollectAsync();

        var collectors = inventory.Collectors.ToDictionary(c => c.Id, c => c.Status);
        // Keeping only two of four minidumps marks the minidump source Degraded. A missing
        // user-dump folder is still Available, and the local-dumps settings source is Unavailable
        // with no settings.
        Assert.Equal(CollectorAvailability.Degraded, collectors["crash-minidump"]);
        Assert.Equal(CollectorAvailability.Available, collectors["crash-memory-dump"]);
        Assert.Equal(CollectorAvailability.Available, collectors["crash-user-dumps"]);
        Assert.Equal(CollectorAvailability.Unavailable, collectors["wer-localdumps"]);
        Assert.Empty(inventory.LocalDumpSettings);

        // The minidumps come newest first and are followed by the memory dump.
        Assert.Equal(["05103-01.dmp", "05102-01.dmp", "MEMORY.DMP"], inventory.Artifacts.Select(a => Path.GetFileName(a.Path)));
        Assert.Equal([CrashDumpArtifactKind.WindowsMinidump, CrashDumpArtifactKind.WindowsMinidump, CrashDumpArtifactKind.WindowsMemoryDump], inventory.Artifacts.Select(a => a.Kind));
        Assert.Equal(T0.AddHours(3), inventory.Artifacts[0].LastWriteAt);
        Assert.Equal(64, inventory.Artifacts[2].SizeBytes);

        // Exactly the retained number of files is a complete list, not a truncated one.
        var exact = await new CrashEvidenceService(new CrashEvidenceLocations
        {
            MinidumpDirectory = Path.Combine(_folder, "Minidump"),
            MemoryDumpPath = Path.Combine(_folder, "Windows", "absent.dmp"),
            UserCrashDumpsDirectory = Path.Combine(_folder, "missing"),
            MaxArtifactsPerDirectory = 4,
            MaxFilesExaminedPerDirectory = 4
        }).CollectAsync();
        // With a limit of 4 and exactly four dumps, every minidump is kept. An absent memory-dump
        // file still leaves its source Available.
        Assert.Equal(4, exact.Artifacts.Count);
        Assert.All(exact.Collectors.Take(3), c => Assert.Equal(CollectorAvailability.Available, c.Status));
    }

    [Fact]
    public void CorrelatePairsEachDumpWithTheNearestEventInsideTheWindow()
    {
        var service = new CrashEvidenceService();
        CrashEvidenceEvent[] events =
        [
            new() { Id = "bugcheck", OccurredAt = T0 },
            new() { Id = "kernel-power", OccurredAt = T0.AddMinutes(3) },
            new() { Id = "undated" }
        ];
        CrashDumpArtifact[] artifacts =
        [
            new() { Id = "near", LastWriteAt = T0.AddMinutes(2) },
            new() { Id = "far", LastWriteAt = T0.AddMinutes(20) },
            new() { Id = "no-time" }
        ];

        var report = service.Correlate(events, artifacts);

        // The near artifact at T0 + 2 min is 2 min from the bugcheck event and 1 min from the
        // kernel-power event, so it pairs with the nearer one. The far artifact is 17 min from its
        // nearest event, outside the default 5-minute window. Items without a time never pair.
        var pair = Assert.Single(report.Correlations);
        Assert.Equal(("near", "kernel-power", TimeSpan.FromMinutes(1)), (pair.Artifact.Id, pair.Event.Id, pair.AbsoluteTimeDifference));
        Assert.Equal(TimeSpan.FromMinutes(5), report.MaximumDifference);
        // Widening the window to 20 minutes admits the far artifact as a second pair; a zero
        // window is refused.
        Assert.Equal(2, service.Correlate(events, artifacts, TimeSpan.FromMinutes(20)).Correlations.Count);
        Assert.Throws<ArgumentOutOfRangeException>(() => service.Correlate(events, artifacts, TimeSpan.Zero));
    }
}
