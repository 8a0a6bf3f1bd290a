using CommunityToolkit.Mvvm.ComponentModel;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

public partial class AccountAllocationByDynamicForm : AccountAllocationByIbanForm
{
    /// <summary>
    /// امکان حذف حساب
    /// </summary>
    public new bool CanDelete => Count > 1;
}
