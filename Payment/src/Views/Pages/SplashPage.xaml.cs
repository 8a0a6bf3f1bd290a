/*
 * A splash page typed to its view model, whose constructor only loads the XAML layout.
 */
using Payment.ViewModels.Pages;
using Valtetec.Kiosk.Common.MAUI.Controls;

namespace Payment.Views.Pages;

public partial class SplashPage : BaseContentPage<SplashPageViewModel>
{
	public SplashPage()
	{
		InitializeComponent();
	}
}
