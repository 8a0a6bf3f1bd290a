/*
 * Code-behind for a MAUI page typed by its generic base to PaymentSuccessPageViewModel; the
 * constructor builds the XAML layout.
 */
namespace Valtetec.Kiosk.Common.Payment.MAUI.Views.Pages;

using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.Payment.MAUI.ViewModels;

public partial class PaymentSuccessPage : BaseContentPage<PaymentSuccessPageViewModel>
{
    public PaymentSuccessPage()
    {
        // Without this XAML-generated call, none of the page's declared controls are created.
        InitializeComponent();
    }
}
