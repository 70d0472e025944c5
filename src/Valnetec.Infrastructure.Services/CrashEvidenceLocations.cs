namespace Valnetec.Infrastructure.Services;

/// <summary>
/// Where CrashEvidenceService looks for dumps and how many files it takes per folder. The defaults
/// are the standard Windows places, expanded from the environment once, at construction; the limits
/// lie inside the ranges the service checks (retained 1..500, examined retained..2000).
/// </summary>
public sealed record CrashEvidenceLocations
{
    public string MinidumpDirectory { get; init; } = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\Minidump");

    public string MemoryDumpPath { get; init; } = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\MEMORY.DMP");

    public string UserCrashDumpsDirectory { get; init; } = Environment.ExpandEnvironmentVariables(@"%LOCALAPPDATA%\CrashDumps");

    public int MaxArtifactsPerDirectory { get; init; } = 50;

    public int MaxFilesExaminedPerDirectory { get; init; } = 2_000;
}
