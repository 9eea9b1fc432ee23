using System.Net;
using System.Net.Sockets;

// The services are static and the app is one per process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TixView.Tests;

public static class TestApp
{
    /// <summary>A fresh data folder, with the platform's Essentials on it, so that accounts can be saved before the start.</summary>
    public static string NewData()
    {
        var dir = Directory.CreateTempSubdirectory("tixview-").FullName;
        Host.UsePlatform(dir);
        EmailService.CerrarConexionesAsync().Wait();
        AppStateService.EmailSettings = new EmailConfig();
        return dir;
    }

    public static Host Start(string dir) => Host.Start(dir, TextWriter.Null);

    /// <summary>Starts the app with these accounts saved and opens the first one's tickets from the welcome page.</summary>
    public static Host OpenTickets(params EmailConfig[] accounts)
    {
        var dir = NewData();
        foreach (var account in accounts)
            ConfigService.SaveConfig(account);
        var host = Start(dir);
        host.Tap("botón: " + accounts[0].Name);
        return host;
    }

    public static string Tap(this Host host, string text) => host.Do($"tap {host.Find(text)}");

    public static string Type(this Host host, string field, string text) => host.Do($"type {host.Find(field)} {text}");

    /// <summary>The screen once it shows the text (a load that no activity indicator tells of), or after 15 s.</summary>
    public static string WaitFor(this Host host, string text)
    {
        var end = Environment.TickCount64 + 15_000;
        var screen = host.Screen();
        while (!screen.Contains(text) && Environment.TickCount64 < end)
            screen = host.Settle();
        return screen;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The checkout's root, where stubs/ lies.</summary>
    public static string Root()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
            dir = dir.Parent!;
        return dir.FullName;
    }
}
