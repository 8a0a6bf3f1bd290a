/*
 * Builds a bottom-sheet view bound to a view model from the app's services.
 */
using Microsoft.Extensions.DependencyInjection;
using Valtetec.Kiosk.Common.MAUI.ViewModels;

namespace Valtetec.Kiosk.Common.MAUI.Controls;

public partial class ContinueSessionBottomSheet : ContentView
{
	public ContinueSessionBottomSheet()
	{
		InitializeComponent();
		var services = IPlatformApplication.Current?.Services;
		// Without services or a registration, a view model built with null is used instead.
		BindingContext = services?.GetService<ContinueSessionBottomSheetViewModel>() ?? new ContinueSessionBottomSheetViewModel(null);
	}
}
