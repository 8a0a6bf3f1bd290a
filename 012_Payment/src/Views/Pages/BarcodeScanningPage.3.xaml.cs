using CommunityToolkit.Maui.Views;
using Valtetec.Kiosk.Common;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Payment.Views.Controls;
using Microsoft.Maui.Controls;
using CommunityToolkit.Mvvm.Input;
using Valtetec.Kiosk.Common.Settings.MAUI.Services;

namespace Payment.Views.Pages;

public partial class BarcodeScanningPage : BaseContentPage<ViewModels.Pages.BarcodeScanningPageViewModel>
{
    /// <summary>
    /// Returns the cursor to the barcode input field so the next scanner reading lands in it; this
    /// is the only focus call on this page.
    /// </summary>
    private void FocusBarcodeInputEntry()
        => BarcodeInputEntry.Focus();
}
