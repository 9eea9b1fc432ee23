using TixView.Models;
using Microsoft.Maui.Storage;

namespace TixView.Services;

public static class AppStateService
{
    /// <summary>
    /// Configuracion del correo en memoria temporal
    /// </summary>
    public static EmailConfig EmailSettings { get; set; } = new();

    // string para guardar el "filtro por fecha seleccionado"
    private static string? _DateFilterSelected;
    /// <summary>
    /// Every read goes to preferences, and "Sin filtro por fecha" is returned until a value has
    /// been set.
    /// </summary>
    public static string DateFilterSelected
    {
        get {
            _DateFilterSelected = Preferences.Get("DateFilterSelected", "Sin filtro por fecha");
            return _DateFilterSelected;
        }
        set
        {
            _DateFilterSelected = value;
            Preferences.Set("DateFilterSelected", value);
        }
    }
}
