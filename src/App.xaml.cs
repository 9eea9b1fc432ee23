/*
 * Sets AppShell as the main page; when a PDF-to-image service is injected, its old images are
 * cleaned first.
 */
using TixView.Services;

namespace TixView
{
    public partial class App : Application
    {
        private readonly IPdfToImageService? _pdfService;

        public App()
        {
            InitializeComponent();
            MainPage = new AppShell();
        }

        public App(IPdfToImageService pdfService)
        {
            InitializeComponent();

            _pdfService = pdfService;

            // Runs before the shell is built.
            _pdfService.CleanOldImages();

            MainPage = new AppShell();
        }
    }
}
