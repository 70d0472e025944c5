/*
 * Tells apart Windows minidumps, full Windows memory dumps and user crash dumps.
 */
namespace Valnetec.Core.Models;

public enum CrashDumpArtifactKind
{
    WindowsMinidump,
    WindowsMemoryDump,
    UserCrashDump
}
