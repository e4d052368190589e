using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;

namespace OneClip.Tests;

/// <summary>Starts the database stand-in on a free loopback port and points ONECLIP_DATABASE_URL at it.</summary>
public sealed class DatabaseFixture : IDisposable
{
    private static readonly HttpClient Http = new();
    private readonly Process _server;
    public string Url { get; }

    public DatabaseFixture()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();

        _server = Process.Start(new ProcessStartInfo("dotnet", $"RealtimeDatabase.dll {Url}/")
        {
            WorkingDirectory = AppContext.BaseDirectory,
            RedirectStandardOutput = true
        })!;
        _server.StandardOutput.ReadLine();
        Environment.SetEnvironmentVariable("ONECLIP_DATABASE_URL", Url);
    }

    /// <summary>The stored JSON at a path, as the database holds it.</summary>
    public JToken Raw(string path) => JToken.Parse(Http.GetStringAsync($"{Url}/{path}.json").Result);

    public Task Put(string path, string json) => Http.PutAsync($"{Url}/{path}.json", new StringContent(json));

    public void Dispose() => _server.Kill();
}
