/*
 * Payment page code-behind that only builds its XAML layout, typed to PaymentPageViewModel through
 * the base page.
 */
namespace Valtetec.Kiosk.Common.Payment.MAUI.Views.Pages;

using Microsoft.Maui.Controls;
using Valtetec.Kiosk.Common.MAUI.Controls;
using ViewModels;

public partial class PaymentPage : BaseContentPage<PaymentPageViewModel>
{
    public PaymentPage()
    {
        // Builds the controls declared in the paired XAML markup.
        InitializeComponent();
    }
}
