namespace Valnetec.Infrastructure.Services;

/// <summary>
/// Read-only source of the WER LocalDumps configuration; CrashEvidenceService takes it so the
/// registry can be replaced where there is none.
/// </summary>
public interface IWerLocalDumpRegistryReader
{
    LocalDumpRegistryReadResult Read(CancellationToken cancellationToken = default);
}
