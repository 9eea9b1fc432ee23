/*
 * Edits one email account held in the shared AppStateService.EmailSettings. Each navigation or
 * appearance copies that account into the form. Save builds a new EmailConfig from the fields and
 * stores it through ConfigService. Delete removes the account whose name is in the name field.
 * After either one, the shared account is replaced and the shell's accounts section is refreshed,
 * so other pages see the change.
 */
using TixView.Models;
using TixView.Services;

namespace TixView.Views
{
    public partial class SettingsPage : ContentPage, IQueryAttributable
    {
        public SettingsPage()
        {
            InitializeComponent();
        }

        // Cada entrada del menú navega con un "ts" nuevo, así que cada toque recarga el formulario
        public void ApplyQueryAttributes(IDictionary<string, object> query) => CargarFormulario();

        protected override void OnAppearing()
        {
            base.OnAppearing();
            CargarFormulario();
        }

        /// <summary>
        /// Both ApplyQueryAttributes and OnAppearing call this, and each call copies every field of
        /// the shared account into its control again.
        /// </summary>
        private void CargarFormulario()
        {
            // Sin configuración seleccionada se edita una cuenta nueva
            AppStateService.EmailSettings ??= new EmailConfig();
            var config = AppStateService.EmailSettings;

            entryName.Text = config.Name;
            entryEmail.Text = config.Email;
            entryPassword.Text = config.Password;
            entryServer.Text = config.Server;
            entryPort.Text = config.Port.ToString();
            pickerProtocol.SelectedItem = config.Protocol;
            switchSsl.IsToggled = config.UseSSL;
            switchCertificate.IsToggled = config.CertificateNameNotMatch;
            switchOAuth.IsToggled = config.IsOAuth;
            entryOAuthToken.Text = config.OAuthToken;
            entryFromFilter.Text = config.FromFilter;
            entrySubjectFilter.Text = config.SubjectFilter;
            switchDefault.IsToggled = config.IsDefault;
        }

        private async void OnSaveClicked(object sender, EventArgs e)
        {
            // The name is trimmed before the check, so a name made only of spaces counts as empty
            // and nothing is saved.
            var name = entryName.Text?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                await DisplayAlert("Configuración", "Indica un nombre para la configuración.", "Aceptar");
                return;
            }

            // A port that isn't a whole number, such as "99x" or an empty field, is stored as 0
            // rather than the model's default of 993. A picker with nothing selected gives IMAP.
            var config = new EmailConfig
            {
                Name = name,
                Email = entryEmail.Text ?? string.Empty,
                Password = entryPassword.Text ?? string.Empty,
                Server = entryServer.Text ?? string.Empty,
                Port = int.TryParse(entryPort.Text, out var port) ? port : 0,
                Protocol = pickerProtocol.SelectedItem as string ?? "IMAP",
                UseSSL = switchSsl.IsToggled,
                CertificateNameNotMatch = switchCertificate.IsToggled,
                IsOAuth = switchOAuth.IsToggled,
                OAuthToken = entryOAuthToken.Text ?? string.Empty,
                FromFilter = entryFromFilter.Text ?? string.Empty,
                SubjectFilter = entrySubjectFilter.Text ?? string.Empty,
                IsDefault = switchDefault.IsToggled
            };
            // SaveConfig deja una sola cuenta predeterminada: quita la marca a las demás
            ConfigService.SaveConfig(config);

            // The shared account becomes the saved copy, so later pages read these values without
            // the form being reloaded.
            AppStateService.EmailSettings = config;
            (Shell.Current as AppShell)?.ActualizarSeccionConfiguraciones();
            await DisplayAlert("Configuración", "Configuración guardada.", "Aceptar");
        }

        private async void OnDeleteClicked(object sender, EventArgs e)
        {
            // This deletes by the text currently in the name field, untrimmed, which may differ
            // from the name the account was loaded with. An empty field passes an empty name.
            ConfigService.DeleteConfig(entryName.Text ?? string.Empty);

            // A blank account replaces the shared one, so the reload below empties the form.
            AppStateService.EmailSettings = new EmailConfig();
            (Shell.Current as AppShell)?.ActualizarSeccionConfiguraciones();
            CargarFormulario();
            await DisplayAlert("Configuración", "Configuración eliminada.", "Aceptar");
        }
    }
}
