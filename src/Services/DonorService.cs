using System.Net.Http.Json;

namespace TixView.Services
{
    /// <summary>
    /// Talks to the donor API. Every call returns a bool instead of throwing, so network and HTTP
    /// errors never reach callers.
    /// </summary>
    public class DonorService
    {
        private readonly HttpClient _httpClient;
        // TIXVIEW_DONOR_API apunta la API a otra dirección (la del stand-in en stubs/DonorApi)
        private static string ApiBaseUrl => Environment.GetEnvironmentVariable("TIXVIEW_DONOR_API") ?? "https://donor-api.example/ApiDb";

        public DonorService()
        {
            // One client per instance with a 10-second timeout. A slower response throws and takes
            // the catch path of each call.
            _httpClient = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10)
            };
        }

        /// <summary>
        /// Registra un dispositivo en la API para que sea identificado en futuras peticiones.
        /// </summary>
        /// <param name="email">Email del usuario</param>
        /// <param name="deviceId">ID único del dispositivo</param>
        /// <param name="platform">Plataforma del dispositivo (Android / iOS / WinUI)</param>
        /// <param name="name">Nombre legible del dispositivo (opcional)</param>
        public async Task<bool> RegisterDeviceAsync(string email, string deviceId, string platform, string name = null)
        {
            var url = $"{ApiBaseUrl}/register_device.php";

            var body = new RegisterDeviceRequest(email, deviceId, platform, name);

            try
            {
                var res = await _httpClient.PostAsJsonAsync(url, body);
                // Any non-2xx status throws here, so a rejected registration returns false just
                // like a network failure.
                res.EnsureSuccessStatusCode();

                var content = await res.Content.ReadAsStringAsync();
                Console.WriteLine($"✅ Registro respuesta: {content}");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Error registrando dispositivo: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Consulta en la API si se debe mostrar anuncios al usuario/dispositivo.
        /// </summary>
        /// <param name="email">Email del usuario</param>
        /// <param name="deviceId">ID único del dispositivo</param>
        /// <param name="platform">Plataforma del dispositivo (Android / iOS / WinUI)</param>
        public async Task<bool> ShouldShowAdsAsync(string email, string deviceId, string platform)
        {
            var url = $"{ApiBaseUrl}/check_ad.php";

            var body = new CheckAdRequest(email, deviceId, platform);

            try
            {
                var res = await _httpClient.PostAsJsonAsync(url, body);
                res.EnsureSuccessStatusCode();

                var content = await res.Content.ReadAsStringAsync();

                var result = System.Text.Json.JsonSerializer.Deserialize<CheckAdResponse>(
                    content,
                    new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                );

                // A JSON null body defaults to showing ads, matching the error path below.
                return result?.mostrar_anuncio ?? true; // por defecto mostrar
            }
            catch (Exception ex)
            {
                Console.WriteLine($"⚠️ Error consultando anuncios: {ex.Message}");
                return true; // en caso de error, se prioriza seguir mostrando
            }
        }

        // ---------------------------
        // Clases auxiliares privadas
        // ---------------------------
        private record RegisterDeviceRequest(string email, string device_id, string platform, string name = null);
        /// <summary>
        /// Property names go out as written, e.g. device_id, because the web naming policy leaves
        /// names that already start lowercase unchanged.
        /// </summary>
        private record CheckAdRequest(string email, string device_id, string platform);
        /// <summary>
        /// Matched case-insensitively. A response without this key leaves it false, which means no
        /// ads.
        /// </summary>
        private record CheckAdResponse(bool mostrar_anuncio);
    }
}
