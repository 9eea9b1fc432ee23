/*
 * Code-behind for a start view that lists saved email configurations and passes the user's choices
 * to its host through the ConfigSelected and SettingsClicked events.
 */
using TixView.Models;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace TixView.UserControls
{
    public partial class WelcomeContent : ContentView
    {
        public event EventHandler<EmailConfig>? ConfigSelected;
        public event EventHandler? SettingsClicked;

        public WelcomeContent()
        {
            InitializeComponent();
        }

        public void ShowMessage(string message)
        {
            lblMessage.Text = message;
        }
        
        public void SetConfigs(IList<EmailConfig> configs)
        {
            // Null or empty input hides the list. The settings button is shown in both branches,
            // and ShowSettingsButton can change that afterwards.
            if (configs == null || configs.Count == 0)
            {
                configList.IsVisible = false;
                btnGoToSettings.IsVisible = true;
            }
            else
            {
                configList.ItemsSource = configs;
                configList.IsVisible = true;
                btnGoToSettings.IsVisible = true; // Mostrar botón de ajustes también cuando hay configs
            }
        }

        public void ShowSettingsButton(bool visible)
        {
            btnGoToSettings.IsVisible = visible;
        }

        private void ConfigList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.CurrentSelection.Count > 0 && e.CurrentSelection[0] is EmailConfig config)
            {
                // Clearing the selection raises SelectionChanged again with an empty selection,
                // which the count check above ignores.
                configList.SelectedItem = null; // Deselect para permitir reseleccionar la misma configuración
                ConfigSelected?.Invoke(this, config);
            }
        }

        private void BtnGoToSettings_Clicked(object sender, EventArgs e)
        {
            SettingsClicked?.Invoke(this, EventArgs.Empty);
        }
        private async void OnConfigClicked(object sender, EventArgs e)
        {
            // A second route to ConfigSelected, for a button whose binding context is the
            // configuration it stands for.
            if (sender is Button button && button.BindingContext is EmailConfig config)
            {
                ConfigSelected?.Invoke(this, config);
            }
        }

    }
}
