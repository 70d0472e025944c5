namespace Valnetec.Tests.Infrastructure;

/// <summary>
/// Tests that change process-wide state (environment variables such as TMPDIR, the user's trust
/// store) share this collection; xunit runs it after and apart from every parallel collection, so
/// no other test sees the changed state.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProcessEnvironmentCollection
{
    public const string Name = "Process environment";
}
