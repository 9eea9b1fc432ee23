// Stand-in for the donor and ads API that DonorService calls; not the real service. It answers
// register_device.php and check_ad.php on 127.0.0.1, keeping devices and donors in TixView's
// DatabaseService. Nobody is a donor (so check_ad answers "show ads") until a test's own call,
// DatabaseService.RegisterDonor, makes an email one.
using System.Net;
using System.Text.Json;
using TixView.Services;

namespace DonorApi;

public sealed class DonorApiServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>The address to give DonorService through TIXVIEW_DONOR_API.</summary>
    public string BaseUrl { get; }

    public DonorApiServer(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}/ApiDb";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            Answer(context);
        }
    }

    private static void Answer(HttpListenerContext context)
    {
        using var response = context.Response;
        var request = JsonDocument.Parse(context.Request.InputStream).RootElement;
        var email = request.GetProperty("email").GetString()!;
        object answer;
        switch (context.Request.Url!.Segments.Last())
        {
            case "register_device.php":
                DatabaseService.RegisterDevice(email, request.GetProperty("device_id").GetString()!);
                answer = new { success = true };
                break;
            case "check_ad.php":
                answer = new { mostrar_anuncio = !DatabaseService.IsDonor(email) };
                break;
            default:
                response.StatusCode = 404;
                return;
        }
        response.ContentType = "application/json";
        JsonSerializer.Serialize(response.OutputStream, answer);
    }

    public void Dispose() => _listener.Close();
}
