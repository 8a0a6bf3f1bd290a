using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using System.Runtime.ExceptionServices;
using WinRT;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages
{
    public partial class POSSettingsAccountsPage : TabItem
    {
    }
}
