/*
 * Allocation row whose Amount must be 1 to 100 when set; a null Amount passes the Range check.
 */
using CommunityToolkit.Mvvm.ComponentModel;

using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;
namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

public partial class AccountAllocationByAmountForm : AccountAllocationByDynamicForm
{
    [ObservableProperty]
    [Range(1, 100)]
    [NotifyDataErrorInfo]
    private int? _amount;
}
