/*
 * Turns a PDF path into a WebView source chosen by platform. On Windows the file is inlined as a
 * base64 data URI inside an embed element. On Android a bundled pdf.js wrapper page is given a URL
 * for the file. Other platforms throw NotSupportedException.
 */
using Microsoft.Maui.Devices;
using System;
using System.IO;
using System.Threading.Tasks;

namespace TixView.Services
{
    public class PdfRendererService
    {
        public async Task<WebViewSource> RenderPdfAsync(string filePath)
        {
            if (DeviceInfo.Platform == DevicePlatform.WinUI)
            {
                // File existence is checked only on Windows; the Android branch builds its URL
                // without touching the file.
                if (!File.Exists(filePath))
                    throw new FileNotFoundException("El archivo PDF no existe", filePath);

                return await RenderForWindowsAsync(filePath);
            }
            else if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                return await RenderForAndroidAsync(filePath);
            }
            else
            {
                throw new NotSupportedException("Plataforma no soportada para renderizar PDF.");
            }
        }

        private Task<WebViewSource> RenderForWindowsAsync(string filePath)
        {
            // The whole file is read into memory, and base64 grows it by about a third, so a 3 MB
            // PDF becomes about 4 MB of HTML.
            var pdfBytes = File.ReadAllBytes(filePath);
            var pdfBase64 = Convert.ToBase64String(pdfBytes);

            var html = $@"
                <html>
                  <body style='margin:0;padding:0;overflow:hidden;'>
                    <embed width='100%' height='100%' src='data:application/pdf;base64,{pdfBase64}' type='application/pdf'/>
                  </body>
                </html>";

            var source = new HtmlWebViewSource { Html = html };
            return Task.FromResult((WebViewSource)source);
        }

        private Task<WebViewSource> RenderForAndroidAsync(string filePath)
        {
            string fileUrl;

            // Si ya es una URL http(s) pura, úsala tal cual
            if (filePath.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                filePath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                fileUrl = filePath;
            }
            else
            {
                // Es un archivo local dentro del app → servidor local
                var fileName = Path.GetFileName(filePath);
                var host = "localhost";
                fileUrl = $"http://{host}:8080/{Uri.EscapeDataString(fileName)}";
            }

            // The URL is escaped again as a query value so its own colons and slashes don't break
            // the viewer address.
            var viewerUrl = $"file:///android_asset/pdfjs/viewer-wrapper.html?file={Uri.EscapeDataString(fileUrl)}";

            var source = new UrlWebViewSource { Url = viewerUrl };
            return Task.FromResult((WebViewSource)source);
        }
    }
}
