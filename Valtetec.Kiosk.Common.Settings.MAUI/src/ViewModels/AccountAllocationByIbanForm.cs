/*
 * Allocation row holding an IBAN that is required and must be exactly 24 digits, so any value with
 * letters or spaces fails.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

public partial class AccountAllocationByIbanForm : BaseAccountAllocationItemForm
{
    [RegularExpression(@"^\d{24}$", ErrorMessage = "شماره شبا نامعتبر است")]
    [ObservableProperty]
    [NotifyDataErrorInfo]
    [Required]
    private string? _iban;
}
