/*
 * Finds the newest ticket for the default configuration and shows it as a PDF, as filtered HTML or
 * as a status message. LoadTicketAsync runs whenever the control gets a parent. It reads the
 * default config, takes the first email of page 0 and fetches the full message to fill the bodies.
 * It then passes the ticket to LoadOnceTicket, which picks the viewer. The MultiVisor flag and the
 * label helpers share the status and title labels, so whichever runs last decides their
 * visibility.
 */
using TixView.Models;
using TixView.Services;
using Microsoft.Maui.Devices;
using System.Net;
using System.Net.Http;
using MimeKit.Text;
using System.Linq;
using System.IO; // <-- necesario para archivos y paths
using System.Threading.Tasks; // <-- para async/await

namespace TixView.UserControls;

public partial class DefaultConfigTicketViewer : ContentView
{
    private bool _MultiVisor = false;    

    // Evento para que MainPage maneje el cambio de config
    public event EventHandler ChangeConfigRequested;
    // Property pública (solo lectura)
    public WebView PdfViewer => pdfViewer;
    public WebView HtmlViewer => htmlViewer;

    public bool MultiVisor
    {
        get => _MultiVisor;
        // Multi-viewer mode hides the status label; single mode shows it.
        set
        {
            _MultiVisor = value;
            lblStatus.IsVisible = !_MultiVisor;
        }
    }

    public DefaultConfigTicketViewer()
    {
        InitializeComponent();
        MultiVisor = false; // por defecto visible
    }

    protected override async void OnParentSet()
    {
        base.OnParentSet();
        if (Parent != null)
        {
             // Reloads each time the control is attached to a non-null parent; LoadTicketAsync
             // catches its own exceptions, so this async void handler does not throw.
             await LoadTicketAsync(MultiVisor);
        }
    }

    public async Task LoadOnceTicket(TicketFacturaInfo ticket, bool multiVisor = false)
    {
        try
        {
            if (ticket == null)
            {
                lblStatus.Text = "No se encontró ningún ticket o factura.";
                lblStatus.IsVisible = true;
                return;
            }

            // Every viewer is hidden and old images are cleared first, so at most one viewer ends
            // up visible.
            lblStatus.IsVisible = false;
            pdfViewer.IsVisible = false;
            htmlViewer.IsVisible = false;
            imageScroll.IsVisible = false;
            imageStack.Children.Clear();

            ticket.HasPdfAndroid = false;


            if (ticket.HasPdf || (ticket.HasPdfAndroid && DeviceInfo.Platform == DevicePlatform.Android))

            {
                if (!string.IsNullOrWhiteSpace(ticket.PdfInfo))
                {
                    // Si no hay URL pero el PdfInfo indica un adjunto
                    if (string.IsNullOrWhiteSpace(ticket.PdfUrl))
                    {
                        // Only a PdfInfo starting with "Adjunto:" (case ignored) triggers an
                        // attachment download; the downloaded local path then becomes PdfUrl.
                        if (ticket.PdfInfo?.StartsWith("Adjunto:", StringComparison.OrdinalIgnoreCase) == true)
                        {
                            // intentar descargar el adjunto PDF
                            var pdfPath = await EmailService.DescargarPdfAdjuntoAsync(ticket.Uid, ticket.Pop3Uid);
                            if (!string.IsNullOrEmpty(pdfPath))
                            {
                                ticket.PdfUrl = pdfPath; // <- ruta local
                            }
                        }
                    }
                }

                // PdfUrl can still be empty when PdfInfo is not an "Adjunto:" entry or the
                // download returned nothing; the HTML body below is then shown instead.
                if (!string.IsNullOrWhiteSpace(ticket.PdfUrl))
                {
                    string pdfFile;
                    if (ticket.PdfUrl.StartsWith("http"))
                    {
                        using var httpClient = new HttpClient();
                        var bytes = await httpClient.GetByteArrayAsync(ticket.PdfUrl);
                        // The name is stamped to the second, so two downloads in the same second
                        // write to the same file.
                        string fileName = $"ticket_{DateTime.Now:yyyyMMddHHmmss}.pdf";
                        // A failed save returns null; File.Exists(null) is false, so the
                        // missing-file message below is shown.
                        pdfFile = await GuardarPdfLocalAsync(fileName, bytes);
                    }
                    else
                    {
                        pdfFile = ticket.PdfUrl.Replace("file://", "");
                    }

                    if (!File.Exists(pdfFile))
                    {
                        lblStatus.Text = "El archivo PDF no existe en la ruta especificada.";
                        lblStatus.IsVisible = true;
                        return;
                    }

                    // Returning here skips the HTML fallback once a PDF is shown.
                    pdfViewer.Source = new UrlWebViewSource { Url = "file:///" + pdfFile };
                    pdfViewer.IsVisible = true;
                    return;
                }
            }




            if (!string.IsNullOrWhiteSpace(ticket.HtmlBody))
            {
                // The body passes through MimeKit's HTML-to-HTML converter with filtering on
                // before it is handed to the WebView.
                var htmlFilter = new HtmlToHtml { FilterHtml = true };
                htmlViewer.Source = new HtmlWebViewSource { Html = htmlFilter.Convert(ticket.HtmlBody) };
                htmlViewer.IsVisible = true;
                return;
            }

            lblStatus.Text = "El ticket no tiene contenido para mostrar.";
            lblStatus.IsVisible = true;
        }
        catch (Exception ex)
        {
            // Network, download and file errors all end up here as a status message.
            lblStatus.Text = $"Error al cargar ticket: {ex.Message}";
            lblStatus.IsVisible = true;
        }
    }

    private void ToggleZoom(Image image)
    {
        // Any scale other than exactly 1.0 resets to 1.0, so repeated calls alternate between
        // normal size and double size.
        if (image.Scale == 1.0)
        {
            image.Scale = 2.0; // Zoom in
        }
        else
        {
            image.Scale = 1.0; // Reset
        }

        // Límite de zoom in/out
        if (image.Scale < 0.5) image.Scale = 0.5;
        if (image.Scale > 3.0) image.Scale = 3.0;
    }

    // Función auxiliar para guardar PDF localmente
    private async Task<string> GuardarPdfLocalAsync(string nombreArchivo, byte[] contenido)
    {
        try
        {
            // Files are written to the app's private data directory and overwrite any file with
            // the same name.
            string pathLocal = Path.Combine(FileSystem.AppDataDirectory, nombreArchivo);
            File.WriteAllBytes(pathLocal, contenido);
            return pathLocal;
        }
        catch
        {
            return null;
        }
    }

    public async Task LoadTicketAsync(bool multiVisor = false)
    {
        try
        {
            var defaultConfig = ConfigService.DefaultConfig;
            if (defaultConfig == null)
            {
                lblStatus.Text = "No hay configuración predeterminada definida.";
                lblStatus.IsVisible = true;
                return;
            }
            lblConfigTitle.Text = "Últimos tickets de: " + defaultConfig.Name;
            var emails = await EmailService.GetEmailsPageAsync(defaultConfig, 0);
            // Only the first ticket of the first page is displayed.
            TicketFacturaInfo ticket = emails?.FirstOrDefault();
            if (ticket == null)
            {
                lblStatus.Text = "No se encontró ningún ticket o factura.";
                lblStatus.IsVisible = true;
                return;
            }
            var fullMessage = await EmailService.GetFullMessageAsync(ticket.Uid);
            // When the full message can't be fetched, the bodies from the page listing are kept.
            if (fullMessage != null)
            {
                ticket.Body = fullMessage.TextBody;
                // Plain text is HTML-encoded inside a pre block, so "a<b" displays literally
                // instead of being parsed as markup.
                ticket.HtmlBody = fullMessage.HtmlBody ?? $"<pre>{WebUtility.HtmlEncode(fullMessage.TextBody)}</pre>";
            }
            await LoadOnceTicket(ticket, multiVisor);
        }
        catch (Exception ex)
        {
            lblStatus.Text = $"Error al cargar ticket: {ex.Message}";
            lblStatus.IsVisible = true;
        }
    }

    public void AsegurarEstadoActual()
    {
        lblConfigTitle.IsVisible = true;
        // A size request of -1 restores automatic sizing, which undoes OcultarLabels.
        lblConfigTitle.HeightRequest = -1;
        lblConfigTitle.WidthRequest = -1;
        lblStatus.IsVisible = true;
        lblStatus.HeightRequest = -1;
        lblStatus.WidthRequest = -1;
    }

    public void OcultarLabels()
    {
        lblConfigTitle.IsVisible = false;
        lblStatus.IsVisible = false;
        // Zero size makes the hidden labels take no layout space.
        lblConfigTitle.HeightRequest = 0;
        lblConfigTitle.WidthRequest = 0;
        lblStatus.HeightRequest = 0;
        lblStatus.WidthRequest = 0;
    }

    public void SetConfigButtonVisible(bool isVisible)
    {
        btnCambiarConfig.IsVisible = isVisible;
    }

    private void OnChangeConfigClicked(object sender, EventArgs e)
    {
        // Forwards the click to subscribers; with none attached, nothing happens.
        ChangeConfigRequested?.Invoke(this, e);
    }

}
