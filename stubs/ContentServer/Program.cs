// Command line of the API server stand-in: ContentServer [port] [dataDir] [tokenLifetimeSeconds]
using System;
using System.Globalization;
using System.IO;
using System.Threading;

namespace ContentServer;

public static class Program
{
    public static int Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 5080;
        string dataDir = args.Length > 1 ? args[1] : Path.Combine(Environment.CurrentDirectory, "server-data");
        double lifetime = args.Length > 2 ? double.Parse(args[2], CultureInfo.InvariantCulture) : 900;

        using var server = new StandInServer(port, dataDir, TimeSpan.FromSeconds(lifetime));
        server.Start();
        Console.WriteLine($"Listening on {server.BaseUrl} (data: {Path.GetFullPath(dataDir)}); Ctrl+C stops.");

        using var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
        return 0;
    }
}
