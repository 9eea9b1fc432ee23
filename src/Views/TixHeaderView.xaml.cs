/*
 * Reusable MAUI view whose content comes entirely from its XAML markup.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;

namespace TixView.Views
{
    public partial class TixHeaderView : ContentView
    {
        public TixHeaderView()
        {
            // Loads the XAML-defined layout; without it the view stays empty.
            InitializeComponent();
        }
    }
}
