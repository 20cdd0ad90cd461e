/*
 * Runs the server in-process on a free loopback port with its own temporary data folder, and
 * captures its outgoing mail in a StringWriter that tests read. Clients take their base URL,
 * strings and timeout from factories, so a test can point one elsewhere or change its texts.
 * Disposing the fixture disposes the server.
 */
using System.Net;
using System.Net.Sockets;
using ContentServer;
using VelviNex.Shared.Net;

namespace Core.Tests.Net;

/// <summary>The API server stand-in, in-process on a free 127.0.0.1 port with its own data folder.</summary>
public sealed class ServerFixture : IDisposable
{
    public ServerFixture() : this(TimeSpan.FromMinutes(15)) { }

    /// <summary>
    /// The token lifetime can be set here so a test can build a short-lived server; the public
    /// constructor uses 15 minutes.
    /// </summary>
    internal ServerFixture(TimeSpan tokenLifetime)
    {
        DataDir = Directory.CreateTempSubdirectory("server-data").FullName;
        // Port 0 lets the server pick a free port, which it publishes through BaseUrl.
        Server = new StandInServer(0, DataDir, tokenLifetime) { MailOut = Mail };
        Server.Start();
    }

    public StandInServer Server { get; }
    public string DataDir { get; }
    public StringWriter Mail { get; } = new();

    public ApiClientCore Client(Func<ApiClientStrings>? strings = null, string? baseUrl = null, TimeSpan? timeout = null) => new(new ApiClientOptions
    {
        BaseUrlFactory = () => baseUrl ?? Server.BaseUrl,
        StringsFactory = strings ?? (() => new ApiClientStrings()),
        JsonTimeout = timeout ?? TimeSpan.FromSeconds(30)
    });

    /// <summary>A client signed in as a new user.</summary>
    public async Task<(ApiClientCore Api, string Email)> SignedInAsync(string password = "senha1")
    {
        var api = Client();
        var email = Guid.NewGuid().ToString("N") + "@example.com";
        // The registration result is not checked here.
        await api.RegisterAsync("Ana", email, password, "2000-05-06", acceptedTerms: true);
        return (api, email);
    }

    /// <summary>A started HttpListener of a test's own, on a free 127.0.0.1 port.</summary>
    internal static HttpListener Listener(out string url)
    {
        // Finds a port by binding port 0, then releases it so HttpListener can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        return listener;
    }

    public void Dispose() => Server.Dispose();
}
