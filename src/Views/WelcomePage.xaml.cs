using System;
using Microsoft.Maui.Controls;
using TixView.Models;
using TixView.Services;
using TixView.UserControls;
using Microsoft.Maui.Controls.Xaml;

namespace TixView.Views
{
    public partial class WelcomePage : ContentPage
    {
        private WelcomeContent _welcomeContent;

        public WelcomePage()
        {
            InitializeComponent();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            var defaultConfig = ConfigService.DefaultConfig;
            // A stored config only opens the viewer directly when it is flagged as default;
            // otherwise the welcome list is shown.
            if (defaultConfig != null && defaultConfig.IsDefault)
            {
                // Si hay una configuración por defecto, mostrar el visor directamente
                ShowTicketViewer(defaultConfig);
            }
            else
            {
                // Si no, mostrar el contenido de bienvenida
                ShowWelcomeContent();
            }
        }

        // Muestra el UserControl de bienvenida y carga sus datos
        private void ShowWelcomeContent()
        {
            // The control and its handlers are created once and reused, so revisiting the page
            // never subscribes the same handler twice.
            if (_welcomeContent == null)
            {
                _welcomeContent = new WelcomeContent();
                _welcomeContent.ConfigSelected += OnConfigSelected;
                _welcomeContent.SettingsClicked += OnGoToSettingsClicked;
            }

            LoadWelcomeContentData();

            MainContent.Content = _welcomeContent;
        }

        // Lógica para cargar los datos en el UserControl de bienvenida
        private void LoadWelcomeContentData()
        {
            // Configs are reloaded every time so accounts added in settings appear when returning
            // to this page.
            var configs = ConfigService.LoadAllConfigs();
            if (configs == null || configs.Count == 0)
            {
                _welcomeContent.ShowMessage("Bienvenido. Accede a Seguridad antes de empezar a usar TixView para conocer la gestión de tu cuenta de correo. Una vez entendido, accede a la configuración para añadir la cuenta de correo donde recibes tus tickets y/o facturas. Puedes añadir todas las configuraciones que quieras");
                _welcomeContent.ShowSettingsButton(true);
                // Null clears any list left from an earlier visit when no configs remain.
                _welcomeContent.SetConfigs(null);
            }
            else
            {
                _welcomeContent.ShowMessage("Selecciona una configuración para ver tus tickets y facturas:");
                _welcomeContent.ShowSettingsButton(true); // Mantenemos el botón para gestionar
                _welcomeContent.SetConfigs(configs);
            }
        }

        // Muestra el visor de tickets, reutilizando el panel de contenido
        private void ShowTicketViewer(EmailConfig config)
        {
            // A new viewer is built on each appearance, and its handler captures this page.
            var ticketViewer = new DefaultConfigTicketViewer();
            ticketViewer.ChangeConfigRequested += (s, e) =>
            {
                ShowWelcomeContent();
            };

            MainContent.Content = ticketViewer;
            // The shared state is set after the viewer is placed, so the viewer must not read it
            // during construction.
            AppStateService.EmailSettings = config;
        }

        private async void OnGoToSettingsClicked(object sender, EventArgs e)
        {
            // Navega a la página de configuración y cierra el flyout
            await Shell.Current.GoToAsync("//settings");
            // The flyout is closed only after navigation finishes.
            Shell.Current.FlyoutIsPresented = false;
        }

        private async void OnConfigSelected(object sender, EmailConfig selectedConfig)
        {
            // Guardamos la configuración seleccionada en un servicio de estado estático.
            AppStateService.EmailSettings = selectedConfig;
            await Shell.Current.GoToAsync("//ticketsfacturas");
        }

        /// <summary>
        /// Shows nothing if the welcome content has never been created.
        /// </summary>
        public void RestoreDefaultContent()
        {
            MainContent.Content = _welcomeContent;
        }
    }   
}
