/*
 * Shows one page of mail at a time from the selected account as a list of tickets and invoices,
 * with a PDF viewer that takes the list's place. CargarPaginaAsync asks EmailService for page
 * _currentPage and keeps only mails that pass the account's subject and sender filters and carry a
 * PDF or HTML body. AplicarFiltroActual then narrows that page by the cutoff date in
 * _fechaFiltroActual and binds the result to the list. The date picker choice is saved in
 * AppStateService, and OnAppearing restores it after the first page load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Microsoft.Maui.Controls;
using TixView.Models;
using TixView.Services;

namespace TixView.Views
{
    public partial class TicketFacturaPage : ContentPage
    {
        /// <summary>
        /// The raw page count is compared with this to decide whether a next page may exist.
        /// </summary>
        private const int PAGE_SIZE = 10;
        /// <summary>
        /// Zero-based page index sent to EmailService; it is reset to 0 only when the account
        /// changes.
        /// </summary>
        private int _currentPage = 0;
        private EmailConfig _configSeleccionada;
        /// <summary>
        /// Mails of the current page that passed the account's filters, before the date filter.
        /// </summary>
        private List<TicketFacturaInfo> _todosLosItems;
        /// <summary>
        /// The date-filtered copy of _todosLosItems that is bound to the list.
        /// </summary>
        private List<TicketFacturaInfo> _itemsFiltrados;
        /// <summary>
        /// DateTime.MinValue is the sentinel for no date filter.
        /// </summary>
        private DateTime _fechaFiltroActual = DateTime.MinValue;
        public TicketFacturaPage()
        {
            InitializeComponent();
            // Without an argument the page uses the app-wide account settings.
            _configSeleccionada = AppStateService.EmailSettings;
            InicializaFiltros();
        }
        public TicketFacturaPage(EmailConfig configSeleccionada)
        {
            InitializeComponent();
            _configSeleccionada = configSeleccionada;
            InicializaFiltros();
        }
        private void InicializaFiltros()
        {
            _itemsFiltrados = new List<TicketFacturaInfo>();
            _todosLosItems = new List<TicketFacturaInfo>();
            _fechaFiltroActual = DateTime.MinValue;
        }

        /// <summary>
        /// The page setup sits in finally, so it still runs if the try block throws.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            try
            {
                var ads = new AdMobMTService();
                var config = _configSeleccionada ?? TixView.Services.AppStateService.EmailSettings;
                var correoSeleccionado = config?.Email;         
                string modelo = $"{Microsoft.Maui.Devices.DeviceInfo.Current.Idiom.ToString()}-{Microsoft.Maui.Devices.DeviceInfo.Current.Model}";
            }
            catch (Exception ex)
            { }
            finally
            {
                // Every appearance starts in list mode, even if the viewer was open when the page
                // was left.
                RestauraVista();
                // A different account from the one this page last used means the cached pages
                // belong to another mailbox, so the page starts again from the first one.
                // EmailService also closes the other account's connection before it serves this one.
                if (_configSeleccionada.Name != AppStateService.EmailSettings.Name)
                {
                    EmailService.ResetCache();
                    _currentPage = 0;
                }
                // From here the page follows whatever account AppStateService currently holds.
                _configSeleccionada = AppStateService.EmailSettings;
                // The template is rebuilt on each appearance, and every item view it creates sends
                // its VerPdfClicked event to this page.
                this.emailList.ItemTemplate = new DataTemplate(() =>
                {
                    var ticketView = new TixView.UserControls.TicketFacturaItem();
                    ticketView.VerPdfClicked += this.OnVerPdfClicked;
                    return ticketView;
                });
                // The page loads with the cutoff date still in _fechaFiltroActual; the saved
                // choice below is restored afterwards.
                await CargarPaginaAsync();
                var savedFilter = AppStateService.DateFilterSelected;
                if(!string.IsNullOrWhiteSpace(savedFilter))
                {
                    // These strings must match the picker items exactly; any other saved text sets
                    // the picker but leaves the cutoff date as it was.
                    this.DateFilterPicker.SelectedItem = savedFilter;
                    if (savedFilter == "Sin filtro por fecha")
                    {
                        _fechaFiltroActual = DateTime.MinValue;
                        this.CustomDatePicker.IsVisible = false;
                    }
                    else if (savedFilter == "Último mes")
                    {
                        _fechaFiltroActual = DateTime.Now.AddMonths(-1);
                        this.CustomDatePicker.IsVisible = false;
                    }
                    else if (savedFilter == "Último año")
                    {
                        _fechaFiltroActual = DateTime.Now.AddYears(-1);
                        this.CustomDatePicker.IsVisible = false;
                    }
                    else if (savedFilter == "Fecha personalizada")
                    {
                        this.CustomDatePicker.IsVisible = true;
                        // A custom date of null means no date filter.
                        _fechaFiltroActual = this.CustomDatePicker.Date ?? DateTime.MinValue;
                    }
                        
                }
            }
        }


        private async Task CargarPaginaAsync()
        {
            try
            {
                // Both buttons stay disabled while loading, so another page change cannot start
                // during the request. ActualizarBotonesNavegacion enables them again.
                btnAnterior.IsEnabled = false;
                btnSiguiente.IsEnabled = false;
                // The overlay starts transparent and fades in over 250 ms.
                loadingOverlay.Opacity = 0;
                loadingOverlay.IsVisible = true;
                emailList.IsVisible = false;
                await loadingOverlay.FadeTo(1, 250);
                var correosPaginados = await EmailService.GetEmailsPageAsync(_configSeleccionada,_currentPage);
                // An empty mailbox, or a page past the last mail, shows the empty-list message.
                // Next ends up disabled, so only Anterior leads on from here.
                if (correosPaginados == null || !correosPaginados.Any())
                {  
                    lblMessage.Text = "No hay tickets ni facturas disponibles.";
                    lblMessage.IsVisible = true;
                    _todosLosItems.Clear();
                    emailList.ItemsSource = null;
                    ActualizarBotonesNavegacion(0);
                    return;
                }
                
                // An empty filter lets every mail pass, and a non-empty one is a case-insensitive
                // substring match: SubjectFilter "factura" keeps "FACTURA 0042". A mail must also
                // carry a PDF or a non-blank HTML body.
                var correos = correosPaginados
                        .Where(c =>
                        (string.IsNullOrWhiteSpace(_configSeleccionada.SubjectFilter) ||
                        c.Subject.Contains(_configSeleccionada.SubjectFilter, StringComparison.OrdinalIgnoreCase)) &&
                        (string.IsNullOrWhiteSpace(_configSeleccionada.FromFilter) ||
                        c.From.Contains(_configSeleccionada.FromFilter, StringComparison.OrdinalIgnoreCase)) && (c.HasPdf || !string.IsNullOrWhiteSpace(c.HtmlBody))
                        )
                        .ToList();
                // The server returned mails, but none passed the filters. Navigation below still
                // uses the server count, so Siguiente can move past this page.
                if (!correos.Any())
                {
                    lblMessage.Text = "No hay tickets ni facturas disponibles.";
                    lblMessage.IsVisible = true;
                    _todosLosItems = correos;
                    emailList.ItemsSource = null;
                }
                else
                {
                    lblMessage.IsVisible = false;
                    this._todosLosItems = correos;
                    AplicarFiltroActual();
                }
                    
                // The unfiltered count is passed on purpose; see ActualizarBotonesNavegacion.
                ActualizarBotonesNavegacion(correosPaginados.Count);
            }
            catch (Exception ex)
            {
                // On failure the count of 0 disables Siguiente, and Anterior stays usable when
                // _currentPage > 0.
                lblMessage.Text = "No se pudieron cargar los correos.";
                lblMessage.IsVisible = true;
                emailList.ItemsSource = null;
                await DisplayAlert("Error", "No se pudieron cargar los correos." + Environment.NewLine + ex.Message, "OK");
                ActualizarBotonesNavegacion(0);
            }
            finally
            {
                await loadingOverlay.FadeTo(0, 250);
                loadingOverlay.IsVisible = false;
                // Opacity goes back to 1 once the overlay is hidden; the next load sets it to 0
                // again before fading in.
                loadingOverlay.Opacity = 1;
                emailList.IsVisible = true;
            }
        }
        private void ActualizarBotonesNavegacion(int totalCorreosCargados)
        {
            // Example: page 0 with 10 mails gives Anterior off and Siguiente on. Page 2 with 4
            // mails gives Anterior on and Siguiente off.
            btnAnterior.IsEnabled = _currentPage > 0;
            // Next stays enabled only when the count equals PAGE_SIZE. The count passed in is the
            // page the server gave, before the page's own filters, so a full server page whose
            // mails were all filtered out still leads to the next one.
            btnSiguiente.IsEnabled = totalCorreosCargados == PAGE_SIZE;

            // Si hay menos que el tamaño de página, asumimos que es la última página
            if (totalCorreosCargados < PAGE_SIZE)
            {
                btnSiguiente.IsEnabled = false;
            }
        }

        private async void OnAnteriorClicked(object sender, EventArgs e)
        {
            if (_currentPage > 0)
            {
                _currentPage--;
                await CargarPaginaAsync();
            }
        }

        private async void OnSiguienteClicked(object sender, EventArgs e)
        {
            // There is no upper bound here; a disabled Siguiente button is the only stop past the
            // last page.
            _currentPage++;
            await CargarPaginaAsync();
        }

        /// <summary>
        /// Switches to viewer mode: the list and the paging buttons are hidden and the restore
        /// layer is shown. A null ticket does nothing.
        /// </summary>
        public async void OnVerPdfClicked(object sender, TicketFacturaInfo e)
        {
            if (e != null)
            {
                try
                {
                    ticketViewer.MultiVisor = true;
                    ticketViewer.SetConfigButtonVisible(false);
                    viewerContainer.IsVisible = true;
                    displayTicketsInvoices.IsVisible = false;
                    restoreViewLayer.IsVisible = true;
                    navigationButtons.IsVisible = false;
                    await ticketViewer.LoadOnceTicket(e, true);
                }
                catch (Exception ex)
                {
                    await DisplayAlert("Error", "No se pudo cargar el ticket: " + ex.Message, "OK");
                }
            }
        }

        private void RestauraVista()
        {
            // Null arguments are fine because OnRestoreButtonClicked does not read them.
            this.OnRestoreButtonClicked(null, null);
        }

        /// <summary>
        /// The date filter only narrows the mails already loaded for the current page; it never
        /// fetches other pages.
        /// </summary>
        private void AplicarFiltroActual()
        {
            // Si no hay filtro, usar todos los items
            if (_fechaFiltroActual == DateTime.MinValue)
            {
                // A copy is bound, so clearing _todosLosItems later leaves the displayed list
                // untouched.
                _itemsFiltrados = new List<TicketFacturaInfo>(_todosLosItems);
            }
            else
            {
                // Inclusive cutoff: with "Último mes" chosen on 15 March at 10:00, the cutoff is
                // 15 February at 10:00, and a mail dated exactly then is kept.
                _itemsFiltrados = _todosLosItems
                    .Where(item => item.Fecha >= _fechaFiltroActual)
                    .ToList();
            }

            // Actualizar el ItemsSource con los datos filtrados
            this.emailList.ItemsSource = _itemsFiltrados;

            // Mostrar mensaje si no hay resultados
            if (!_itemsFiltrados.Any())
            {
                this.lblMessage.Text = "No hay elementos que coincidan con el filtro de fecha.";
                this.lblMessage.IsVisible = true;
            }
            else
            {
                this.lblMessage.IsVisible = false;
            }
        }

        private void OnRestoreButtonClicked(object sender, EventArgs e)
        {
            this.viewerContainer.IsVisible = false;
            // Both visibilities follow from viewerContainer, which is now false: the list is shown
            // and the restore layer is hidden.
            this.displayTicketsInvoices.IsVisible = !this.viewerContainer.IsVisible;
            this.restoreViewLayer.IsVisible = this.viewerContainer.IsVisible;
            this.navigationButtons.IsVisible = true;
            this.ticketViewer.SetConfigButtonVisible(true);
        }

        private void OnDateFilterChanged(object sender, EventArgs e)
        {
            var selectedOption = DateFilterPicker.SelectedItem as string;

            // Every option except "Fecha personalizada" hides the custom date picker. An
            // unrecognised option keeps the previous cutoff date.
            if (selectedOption == "Sin filtro por fecha")
            {   
                _fechaFiltroActual = DateTime.MinValue;
                CustomDatePicker.IsVisible = false;
            }
            else if (selectedOption == "Último mes")
            {
                // Relative cutoffs are taken from DateTime.Now when the option is chosen, not when
                // the list is reloaded.
                _fechaFiltroActual = DateTime.Now.AddMonths(-1);
                CustomDatePicker.IsVisible = false;
            }
            else if (selectedOption == "Último año")
            {
                _fechaFiltroActual = DateTime.Now.AddYears(-1);
                CustomDatePicker.IsVisible = false;
            }
            else if (selectedOption == "Fecha personalizada")
            {
                CustomDatePicker.IsVisible = true;
                _fechaFiltroActual = CustomDatePicker.Date ?? DateTime.MinValue;
            }
            // Saved so that OnAppearing can restore the same choice the next time the page
            // appears.
            AppStateService.DateFilterSelected = selectedOption;
            // Aplicar filtro
            AplicarFiltroActual();
        }

        private void OnCustomDateSelected(object sender, DateChangedEventArgs e)
        {
            // Guardar la fecha personalizada seleccionada
            _fechaFiltroActual = e.NewDate ?? DateTime.MinValue;

            // Aplicar el filtro con la nueva fecha
            AplicarFiltroActual();
        }
    }
}
