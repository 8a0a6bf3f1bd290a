/*
 * Landing page typed to its view model; the constructor loads its XAML layout.
 */
using Valtetec.Kiosk.Common.MAUI.Controls;
using Payment.ViewModels.Pages;

namespace Payment.Views.Pages;

public partial class LandingPage : BaseContentPage<LandingPageViewModel>
{
	public LandingPage()
	{
		InitializeComponent();
	}
}
