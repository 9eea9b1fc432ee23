/*
 * Code-behind for a page that only loads its XAML-defined content.
 */
namespace TixView.Views
{
    public partial class AboutUsPage : ContentPage
    {
        public AboutUsPage()
        {
            InitializeComponent();
        }
    }
}
