/*
 * Keeps this page's handlers registered with the generic FilterThenAssignEvent while the page is
 * loaded. AssignEvent is attached under Form and AssignBusy under SettingsAccountSection, and the
 * same pair is detached on unload. The visibility, settings and focus overrides have empty bodies.
 */
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Mvvm.Input;
using Valtetec.Kiosk.Common.Contracts.Configuration;
using Valtetec.Kiosk.Common.Contracts.Exact.Payload;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.MAUI.Configuration;
using Valtetec.Kiosk.Common.MAUI.Exceptions;
using Valtetec.Kiosk.Common.MAUI.Hardware;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Popups;
using Valtetec.Kiosk.Common.Utilities;
using Syncfusion.Maui.Inputs;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

public partial class POSSettingsAccountsPage
{
    protected override void OnLoaded()
    {
        FilterThenAssignEvent<Form>.Attach(AssignEvent);
        FilterThenAssignEvent<SettingsAccountSection>.Attach(AssignBusy);
    }

    /// <summary>
    /// Passes the same method groups as OnLoaded, so both lists must stay in step.
    /// </summary>
    protected override void OnUnloaded()
    {
        FilterThenAssignEvent<Form>.Detach(AssignEvent);
        FilterThenAssignEvent<SettingsAccountSection>.Detach(AssignBusy);
    }

    /// <summary>
    /// Copies the received flag straight onto SettingsAccountSection.IsBusy.
    /// </summary>
    private void AssignBusy(bool isBusy)
    {
        SettingsAccountSection.IsBusy = isBusy;
    }

    protected override void OnVisible()
    {
    }

    protected override void OnSettingsInvoked()
    {
    }

    protected override void OnGetFocus()
    {

    }
}
