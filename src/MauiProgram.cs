/*
 * Builds the MAUI app with App as its application and registers PdfToImageService as the single
 * shared IPdfToImageService for injection.
 */
using Microsoft.Extensions.DependencyInjection;
using TixView.Services;

namespace TixView
{
    public static class MauiProgram
    {
        public static MauiApp CreateMauiApp()
        {
            var builder = MauiApp.CreateBuilder();
            builder.UseMauiApp<App>();

            builder.Services.AddSingleton<IPdfToImageService, PdfToImageService>();

            return builder.Build();
        }
    }
}
