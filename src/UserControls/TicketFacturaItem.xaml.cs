/*
 * Code-behind for a view that shows one ticket or invoice bound to a TicketFacturaInfo and lets
 * the user view or open its PDF. Viewing raises VerPdfClicked so the host page handles display.
 * The external button turns a local file path into a plain path and hands it to the platform
 * launcher. Errors in either path are reported through an alert on the current main page.
 */
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using TixView.Models;
using TixView.Services;
using Microsoft.Maui.Dispatching;

namespace TixView.UserControls
{
    public partial class TicketFacturaItem : ContentView
    {
        public TicketFacturaItem()
        {
            InitializeComponent();
            // Starts bound to a new empty model; the handlers below check the context type before
            // using it.
            this.BindingContext = new TicketFacturaInfo();
            
            // The external-open button is hidden on Windows and shown on Android; other platforms
            // keep whatever visibility it already has.
            if(DeviceInfo.Platform == DevicePlatform.WinUI)
            {
                btnAbrirExternamente.IsVisible = false;
            }
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                btnAbrirExternamente.IsVisible = true;
            }
        }

        public event EventHandler<TicketFacturaInfo>? VerPdfClicked;

        private void OnVerPdfButtonClicked(object sender, EventArgs e)
        {
            Console.WriteLine("Botón 'Ver Ticket' clickeado");

            if (BindingContext is TicketFacturaInfo model)
            {
                VerPdfClicked?.Invoke(this, model);
            }
        }
        public async void OnVerPdfClicked(object sender, EventArgs e)
        {
            if (this.BindingContext is TicketFacturaInfo model
                && !string.IsNullOrWhiteSpace(model.PdfUrl))
            {
                try
                {
                    // La URL puede venir como ruta local o relativa
                    string url = model.PdfUrl;
                    if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                    {
                        // Si es una ruta local, crear la URL correspondiente al servidor
                        string host = "localhost";
                        string fileName = Path.GetFileName(url);
                        string newUrl = $"http://{host}:8080/{Uri.EscapeDataString(fileName)}";
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error copiando la URL: " + ex.Message);
                    await Application.Current.MainPage.DisplayAlert("Error", "No se pudo copiar la URL.\n" + ex.Message, "OK");
                }
            }
            // Raised whether or not a URL was present, with null as the argument when the context
            // is not a TicketFacturaInfo.
            VerPdfClicked?.Invoke(this, this.BindingContext as TicketFacturaInfo);
        }
        private async void OnAbrirPdfExternamenteClicked(object sender, EventArgs e)
        {
            if (this.BindingContext is TicketFacturaInfo model
                && !string.IsNullOrWhiteSpace(model.PdfUrl))
            {
                try
                {
                    string url = model.PdfUrl;
                    // Si es una ruta local, elimina el prefijo
                    if (url.StartsWith("file://"))
                    {
                        url = url.Replace("file://", "");
                    }

                    // Verifica si el archivo existe
                    if (!File.Exists(url))
                    {
                        Console.WriteLine("El archivo no existe: " + url);
                        await Application.Current.MainPage.DisplayAlert(
                            "Error",
                            "No se encontró el archivo PDF.",
                            "Aceptar");
                        return;
                    }

                    // Usa Launcher para abrir el PDF con la app por defecto
                    await Launcher.OpenAsync(new OpenFileRequest
                    {
                        File = new ReadOnlyFile(url)
                    });
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error al abrir el PDF externamente: " + ex.Message);
                    await Application.Current.MainPage.DisplayAlert(
                        "Error",
                        "No se pudo abrir el PDF.\n" + ex.Message,
                        "Aceptar");
                }
            }
        }
    }
}
