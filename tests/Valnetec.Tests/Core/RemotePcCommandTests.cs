/*
 * Tests that a remote PC command requires local confirmation for a shutdown, a service stop or a
 * chained shell operator even when the caller passed false. Otherwise the command keeps the
 * caller's value in either direction.
 */
using Valnetec.Core.Models;

namespace Valnetec.Tests.Core;

public sealed class RemotePcCommandTests
{
    [Fact]
    public void DangerousCommandAlwaysNeedsLocalConfirmationAndHarmlessOneKeepsTheCallersChoice()
    {
        static bool NeedsConfirmation(string command) =>
            new RemotePcCommand(command, TelegramUserId: 482913377, DeviceId: "DESKTOP-7Q2K9LM", RequiresLocalConfirmation: false).RequiresLocalConfirmation;

        Assert.True(NeedsConfirmation("/shutdown@ValnetecBot"));
        Assert.True(NeedsConfirmation("net stop wuauserv"));
        // A shell operator could chain another command behind a harmless one.
        Assert.True(NeedsConfirmation("/status && calc.exe"));

        Assert.False(NeedsConfirmation("/status"));
        Assert.True(new RemotePcCommand("/status", TelegramUserId: 482913377, RequiresLocalConfirmation: true).RequiresLocalConfirmation);
    }
}
