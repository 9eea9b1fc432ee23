// Stand-in for the MAUI platform: starts TixView here, prints its screen as text and reads
// commands from standard input. See the README.
using MauiHost;

var dataDir = Environment.GetEnvironmentVariable("TIXVIEW_DATA")
    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TixView");
var host = Host.Start(dataDir, Console.Out);
Console.Write(host.Screen());
Console.WriteLine("(tap N | type N TEXTO | pick N OPCIÓN | toggle N | date N AAAA-MM-DD | quit)");

string? line;
while ((line = Console.ReadLine()?.Trim()) != null && line != "quit")
{
    if (line.Length == 0)
        continue;
    try
    {
        Console.Write(host.AlertPending ? host.Answer(line) : host.Do(line));
    }
    catch (Exception e)
    {
        Console.WriteLine($"? {e.Message}");
    }
}
