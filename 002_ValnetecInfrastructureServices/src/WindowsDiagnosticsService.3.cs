using System.Runtime.InteropServices;
using Valnetec.Core.Models;
using Valnetec.Core.Services;

namespace Valnetec.Infrastructure.Services;

public sealed partial class WindowsDiagnosticsService : IDiagnosticsService
{
    private sealed partial record StorageCollection;

    private sealed record StartupSourceCollection(IReadOnlyList<StartupEntry> Entries, CollectorStatus Status);
    /// <summary>
    /// Status is the combined result; Statuses keeps one entry per startup source.
    /// </summary>
    private sealed record StartupCollection(IReadOnlyList<StartupEntry> Entries, CollectorStatus Status, IReadOnlyList<CollectorStatus> Statuses);
    private sealed record DriverCollection(IReadOnlyList<DriverEntry> Entries, CollectorStatus Status);

    /// <summary>
    /// Sequential layout keeps Low before High, as the native two-field struct expects. Value casts
    /// High to ulong before shifting, so High=1, Low=2 gives 4294967298.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeFileTime { public uint Low; public uint High; public readonly ulong Value => unchecked((ulong)High << 32 | Low); }
}
