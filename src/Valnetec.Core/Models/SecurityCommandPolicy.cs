namespace Valnetec.Core.Models;

/// <summary>
/// Decides which remote commands must be confirmed at the PC before they run. A command that
/// stops, changes or starts something on the machine is dangerous; read-only queries are not.
/// </summary>
public static class SecurityCommandPolicy
{
    private static readonly string[] DangerousWords =
    [
        "shutdown", "restart", "reboot", "logoff", "logout", "hibernate", "sleep", "lock",
        "kill", "taskkill", "terminate", "close", "exec", "execute", "run", "cmd", "powershell",
        "shell", "script", "delete", "remove", "uninstall", "install", "format", "update",
        "optimize", "debloat", "apply", "rollback", "registry", "reg", "boost", "clean",
        "stop", "start", "set", "enable", "disable"
    ];

    /// <summary>
    /// Never throws: null or blank text is not a command. Shell operators anywhere make the text
    /// dangerous, since they could chain another command behind a harmless one.
    /// </summary>
    public static bool IsDangerous(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return false;
        if (command.IndexOfAny(['&', '|', ';', '`', '$', '>', '<', '\n', '\r']) >= 0) return true;
        // Slashes, backslashes, '@' and quotes split too, so a Telegram "/shutdown@Bot", a full
        // path to a tool or a quoted name still yields its verb.
        string[] words = command.Trim().TrimStart('/').ToLowerInvariant()
            .Split([' ', '\t', '_', '-', '.', ':', ',', '/', '\\', '@', '"', '\''], StringSplitOptions.RemoveEmptyEntries);
        return words.Any(word => DangerousWords.Contains(word, StringComparer.Ordinal));
    }
}
