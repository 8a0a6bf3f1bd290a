/*
 * Page code-behind bound to PriceConfirmationPageViewModel through its generic base class.
 */
using Valtetec.Kiosk.Common.MAUI.Controls;
using Payment.ViewModels.Pages;

namespace Payment.Views.Pages;

public partial class PriceConfirmationPage : BaseContentPage<PriceConfirmationPageViewModel>
{
    public PriceConfirmationPage()
    {
        // Builds the controls declared in this page's XAML markup.
        InitializeComponent();
    }
}
