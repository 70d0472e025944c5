using Valnetec.Core.Models;
using Valnetec.Core.Rules;

namespace Valnetec.Tests.Core;

public sealed class QuickRuleEngineTests
{
    private const long Gb = 1024L * 1024 * 1024;

    [Fact]
    public void NearlyFullFixedDiskBecomesDiskSpaceWarning()
    {
        var snapshot = new SystemSnapshot
        {
            Disks = [new DiskInfo { Name = @"C:\", DriveType = "Fixed", TotalBytes = 100 * Gb, FreeBytes = 5 * Gb }],
            Capabilities = [new CollectorStatus("disk-space", "Место на дисках", CollectorAvailability.Available, "")]
        };

        var findings = new QuickRuleEngine().Evaluate(snapshot, [], []);

        var finding = Assert.Single(findings);
        Assert.Equal("DISK-SPACE-001", finding.Id);
        Assert.Equal(FindingSeverity.Warning, finding.Severity);
        Assert.Contains("5.0", finding.Evidence[0].Value.Replace(',', '.'));
    }
}
