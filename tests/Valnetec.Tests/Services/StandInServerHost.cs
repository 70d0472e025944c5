using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using ValnetecServer;

namespace Valnetec.Tests.Services;

/// <summary>
/// Runs stubs/ValnetecServer in-process on a free 127.0.0.1 port for one test class or test.
/// </summary>
internal sealed class StandInServerHost : IAsyncDisposable
{
    private readonly WebApplication app;

    private StandInServerHost(WebApplication app, Uri baseAddress)
    {
        this.app = app;
        BaseAddress = baseAddress;
    }

    public Uri BaseAddress { get; }
    public UpdatePublisher Publisher => app.Services.GetRequiredService<UpdatePublisher>();

    public static async Task<StandInServerHost> StartAsync(params string[] args)
    {
        // Port 0 is why the real address can only be read after StartAsync; the caller's arguments
        // follow the defaults.
        var app = StandInServer.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning", .. args]);
        await app.StartAsync();
        string address = app.Services.GetRequiredService<IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.Single();
        // The trailing slash keeps relative URIs such as "api/..." under the base path.
        return new StandInServerHost(app, new Uri(address.TrimEnd('/') + "/"));
    }

    /// <summary>A loopback port nothing listens on: a server that is down.</summary>
    public static Uri ClosedAddress()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping frees the port, so connections to it are refused.
        listener.Stop();
        return new Uri($"http://127.0.0.1:{port}/");
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }
}
