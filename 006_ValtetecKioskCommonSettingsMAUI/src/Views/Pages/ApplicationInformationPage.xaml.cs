using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

/// <summary>
///  Interaction logic for ApplicationInformationPage.xaml
/// </summary>
public partial class ApplicationInformationPage : BaseContentPage<ApplicationInformationPageViewModel>
{
	/// <summary>
	/// The view model type comes from the base page's generic argument, not from this constructor.
	/// </summary>
	public ApplicationInformationPage()
	{
		// Builds the XAML-declared controls; must run before any code that touches them.
		InitializeComponent();
	}
}
