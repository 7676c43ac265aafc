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

    public async Task DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
    }
}
