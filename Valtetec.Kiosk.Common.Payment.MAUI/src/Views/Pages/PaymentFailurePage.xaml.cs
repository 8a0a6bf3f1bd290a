/*
 * Code-behind for the payment failure page; typed to its view model, and the constructor only
 * loads the XAML.
 */
using Microsoft.Maui.Controls;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.Payment.MAUI.ViewModels;

namespace Valtetec.Kiosk.Common.Payment.MAUI.Views.Pages;

public partial class PaymentFailurePage : BaseContentPage<PaymentFailurePageViewModel>
{
	public PaymentFailurePage()
	{
		InitializeComponent();
	}
}
