using System.Net;
using System.Net.Sockets;
using GenerateurLicence.Licensing;
using Microsoft.AspNetCore.Builder;

namespace GenerateurLicence.Tests;

/// <summary>The GLLF stand-in started in-process on a free loopback port, shared by a test class.</summary>
public sealed class ServeurGllf : IAsyncLifetime
{
    private WebApplication? _app;
    public string Url { get; private set; } = "";
    public GllfDonneeClient Client => new(Url);

    public async Task InitializeAsync()
    {
        _app = GllfServer.Program.Creer(new[] { "--urls", "http://127.0.0.1:0" });
        await _app.StartAsync();
        Url = _app.Urls.First();
    }

    /// <summary>A loopback port where nothing listens, found by binding to port 0.</summary>
    public static int PortLibre()
    {
        var ecoute = new TcpListener(IPAddress.Loopback, 0);
        ecoute.Start();
        var port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
        ecoute.Stop();
        return port;
    }

    public async Task DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
    }
}
