/*
 * Code-behind for a page that only loads its XAML-defined content.
 */
namespace TixView.Views
{
    public partial class SecurityPage : ContentPage
    {
        public SecurityPage()
        {
            InitializeComponent();
        }
    }
}
