using Valnetec.Infrastructure.Services;

namespace Valnetec.Tests.Infrastructure;

/// <summary>
/// The service counts and deletes files in Path.GetTempPath(), which follows TMPDIR here, so every
/// test points TMPDIR at a fresh folder of its own and checks that it took before any call.
/// </summary>
[Collection(ProcessEnvironmentCollection.Name)]
public sealed class StorageOptimizationServiceTests
{
    [Fact]
    public async Task AuditCountsTempFolderBytesAndFlagsOver500Mb()
    {
        await InTempFolderAsync(async folder =>
        {
            File.WriteAllBytes(Path.Combine(folder, "a.tmp"), new byte[3000]);
            File.WriteAllBytes(Path.Combine(folder, "b.log"), new byte[1500]);
            // Subfolders are not counted.
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllBytes(Path.Combine(folder, "sub", "c.tmp"), new byte[7000]);

            var report = await StorageOptimizationService.RunStorageAuditAsync();

            Assert.Equal(4500, report.TempJunkBytesFound);
            var junk = Assert.Single(report.CriticalFindings, f => f.Id == "temp_junk");
            Assert.False(junk.IsIssueDetected);
            Assert.False(report.HasAnyCriticalIssues);
            // The always-open ReTrim entry is optional and does not make the report critical.
            Assert.Contains(report.OptionalFindings, f => f.Id == "retrim_all" && f.IsIssueDetected);
            // fsutil cannot run here, so its settings read as unchecked, not as optimized.
            Assert.All(report.CriticalFindings.Where(f => f.Id != "temp_junk"), f => Assert.Equal("НЕ ПРОВЕРЕНО", f.StatusBadge));

            // A sparse 600 MiB file costs no disk space but counts by its length.
            using (var big = File.Create(Path.Combine(folder, "big.dmp"))) big.SetLength(600L * 1024 * 1024);
            report = await StorageOptimizationService.RunStorageAuditAsync();

            junk = Assert.Single(report.CriticalFindings, f => f.Id == "temp_junk");
            Assert.True(junk.IsIssueDetected);
            Assert.Equal("НАЙДЕНО 600 МБ", junk.StatusBadge);
            Assert.True(report.HasAnyCriticalIssues);
        });
    }

    [Fact]
    public async Task TempJunkFixDeletesOnlyTopLevelFilesOlderThanAnHour()
    {
        await InTempFolderAsync(async folder =>
        {
            string Write(string name, TimeSpan age)
            {
                var path = Path.Combine(folder, name);
                File.WriteAllText(path, name);
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow - age);
                return path;
            }
            var old = Write("old.tmp", TimeSpan.FromHours(3));
            var almostHour = Write("recent.tmp", TimeSpan.FromMinutes(50));
            var fresh = Write("fresh.tmp", TimeSpan.Zero);
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            var nested = Write(Path.Combine("sub", "nested-old.tmp"), TimeSpan.FromHours(3));

            // An unknown id changes nothing, and a fix whose tool cannot run here reports failure.
            Assert.False(await StorageOptimizationService.FixFindingAsync("defrag"));
            Assert.False(await StorageOptimizationService.FixFindingAsync("8dot3name"));
            Assert.True(File.Exists(old));

            Assert.True(await StorageOptimizationService.FixFindingAsync("temp_junk"));

            Assert.False(File.Exists(old));
            Assert.True(File.Exists(almostHour));
            Assert.True(File.Exists(fresh));
            Assert.True(File.Exists(nested));
        });
    }

    private static async Task InTempFolderAsync(Func<string, Task> body)
    {
        var folder = Path.Combine(Path.GetTempPath(), "valnetec-storage-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var saved = Environment.GetEnvironmentVariable("TMPDIR");
        try
        {
            Environment.SetEnvironmentVariable("TMPDIR", folder);
            // Refuse to run anything unless the service's temp folder is the test folder, and the
            // Windows temp folder it also cleans resolves to nothing here.
            Assert.Equal(Path.GetFullPath(folder + Path.DirectorySeparatorChar), Path.GetTempPath());
            Assert.False(Directory.Exists(@"C:\Windows\Temp"));
            await body(folder);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", saved);
            Directory.Delete(folder, recursive: true);
        }
    }
}
