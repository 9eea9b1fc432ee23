/*
 * Builds the flyout shell with a settings section: a header entry plus one indented entry per
 * saved configuration. Each entry stores its configuration, or null for the header, in
 * AppStateService.EmailSettings and then navigates to the settings route. The section is rebuilt
 * by removing non-FlyoutItem entries and inserting it again at the same index.
 */
using TixView.Services;
using TixView.Views;
using TixView.Models;

namespace TixView
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();

            // Registrar rutas para navegación
            Routing.RegisterRoute("//settings", typeof(SettingsPage));

            // Index 2 makes the settings header the third flyout item;
            // ActualizarSeccionConfiguraciones reuses the same index.
            AgregarSeccionConfiguraciones(2);
        }

        /// <summary>
        /// A negative position appends entries at the end; otherwise entries are inserted in order
        /// starting at that index.
        /// </summary>
        private void AgregarSeccionConfiguraciones(int position = -1)
        {
            if(position < 0)
            {
                Items.Add(new MenuItem
                {
                    Text = "Configuraciones",
                    IconImageSource = "appshell_configuracion.png",
                    Command = new Command(() =>
                    {
                        // The header clears the selection, while each account entry below sets its
                        // own configuration.
                        AppStateService.EmailSettings = null;
                        // The Ticks value changes the query string on every call, so repeated taps
                        // never request an identical URI.
                        Shell.Current.GoToAsync($"//settings?ts={DateTime.Now.Ticks}");
                        Shell.Current.FlyoutIsPresented = false;
                    })
                });
            }
            else
            {
                Items.Insert(position, new MenuItem
                {
                    Text = "Configuraciones",
                    IconImageSource = "appshell_configuracion.png",
                    Command = new Command(() =>
                    {
                        AppStateService.EmailSettings = null;
                        Shell.Current.GoToAsync($"//settings?ts={DateTime.Now.Ticks}");
                        Shell.Current.FlyoutIsPresented = false;
                    })
                });

                // Moves past the header so the first configuration lands directly below it.
                ++position;   
            }

            foreach (var config in ConfigService.LoadAllConfigs())
            {
                if (position < 0)
                {
                    Items.Add(new MenuItem
                    {
                        Text = $"    {config.Name}",
                        IconImageSource = "appshell_submenu.png",
                        Command = new Command(() =>
                        {
                            AppStateService.EmailSettings = config;
                            Shell.Current.GoToAsync($"//settings?ts={DateTime.Now.Ticks}");
                            Shell.Current.FlyoutIsPresented = false;
                        })
                    });
                }
                else
                {
                    // Post-increment keeps the list order: with position 2, the header sits at 2
                    // and two configurations go to 3 and 4.
                    Items.Insert(position++, new MenuItem
                    {
                        Text = $"    {config.Name}",
                        IconImageSource = "appshell_submenu.png",
                        Command = new Command(() =>
                        {
                            AppStateService.EmailSettings = config;
                            Shell.Current.GoToAsync($"//settings?ts={DateTime.Now.Ticks}");
                            Shell.Current.FlyoutIsPresented = false;
                        })
                    });
                }
            }
        }

        // Vuelve a crear las entradas de las cuentas tras guardar o eliminar una configuración
        public void ActualizarSeccionConfiguraciones()
        {
            // ToList copies the matches first, since removing from Items while enumerating it
            // directly would change the collection during enumeration.
            foreach (var item in Items.Where(i => i is not FlyoutItem).ToList())
                Items.Remove(item);

            AgregarSeccionConfiguraciones(2);
        }

        private async void OnLogoutButtonClicked(object sender, EventArgs e)
        {
            // En Shell, no existe logout por defecto: se pide confirmación antes de salir
            bool answer = await DisplayAlert("Saliendo de TixView", "¿Estás seguro de querer salir de la aplicación?", "Sí", "No");
            if (answer)
            {
                // Exit code 0 ends the whole process; answering No leaves the app running.
                System.Environment.Exit(0);
            }
        }
    }
}
