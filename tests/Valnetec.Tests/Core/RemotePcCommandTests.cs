using Valnetec.Core.Models;

namespace Valnetec.Tests.Core;

public sealed class RemotePcCommandTests
{
    [Fact]
    public void DangerousCommandAlwaysNeedsLocalConfirmationAndHarmlessOneKeepsTheCallersChoice()
    {
        var shutdown = new RemotePcCommand("/shutdown", TelegramUserId: 482913377, DeviceId: "DESKTOP-7Q2K9LM", RequiresLocalConfirmation: false);
        Assert.True(shutdown.RequiresLocalConfirmation);
        Assert.Equal(("Pending", 32), (shutdown.ApprovalStatus, shutdown.Nonce.Length));

        Assert.False(new RemotePcCommand("/status", TelegramUserId: 482913377).RequiresLocalConfirmation);
        Assert.True(new RemotePcCommand("/status", TelegramUserId: 482913377, RequiresLocalConfirmation: true).RequiresLocalConfirmation);
    }

    [Fact]
    public void PolicyFindsDangerousWordsInAnySpellingAndChainedCommands()
    {
        Assert.True(SecurityCommandPolicy.IsDangerous("Restart-Computer -Force"));
        Assert.True(SecurityCommandPolicy.IsDangerous("/game_boost cs2"));
        Assert.True(SecurityCommandPolicy.IsDangerous("/shutdown@ValnetecBot"));
        Assert.True(SecurityCommandPolicy.IsDangerous(@"C:\Windows\System32\shutdown.exe /s /t 0"));
        Assert.True(SecurityCommandPolicy.IsDangerous("/status && calc.exe"));
        Assert.True(SecurityCommandPolicy.IsDangerous("/status\n/reboot"));

        Assert.False(SecurityCommandPolicy.IsDangerous("/temperature"));
        Assert.False(SecurityCommandPolicy.IsDangerous("/fps_report cs2"));
        Assert.False(SecurityCommandPolicy.IsDangerous("   "));
        Assert.False(SecurityCommandPolicy.IsDangerous(null));
    }
}
