/*
 * Header bar control that only loads its XAML layout.
 */
namespace TixView.UserControls;

public partial class HeaderBar : ContentView
{
    public HeaderBar()
	{
		InitializeComponent();
	}
}
