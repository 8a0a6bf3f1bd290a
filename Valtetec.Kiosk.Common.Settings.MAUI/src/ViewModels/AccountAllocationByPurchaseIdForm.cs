/*
 * Allocation row keyed by a purchase Id, which is required; each change to Id revalidates it
 * through NotifyDataErrorInfo.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
public partial class AccountAllocationByPurchaseIdForm  : BaseAccountAllocationItemForm
{
    [ObservableProperty]
    [Required]
    [NotifyDataErrorInfo]
    private string? _id;
}
