using CommunityToolkit.Maui.Views;
using Microsoft.Extensions.DependencyInjection;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Resources.Resources;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using System.ComponentModel.DataAnnotations;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

public partial class POSSettingsAccountsPage : Valtetec.Kiosk.Common.MAUI.Controls.TabItem
{
}
