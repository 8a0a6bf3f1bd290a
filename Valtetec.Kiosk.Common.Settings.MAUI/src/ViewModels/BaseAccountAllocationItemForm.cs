using CommunityToolkit.Mvvm.ComponentModel;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics.CodeAnalysis;


namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
/// <summary>
/// آیتم سازنده درخت انتخاب حسابها (پایه)
/// </summary>
public abstract partial class BaseAccountAllocationItemForm : BaseFormViewModel
{
    /// <summary>
    /// شماره در لیست
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAdd))]
    [NotifyPropertyChangedFor(nameof(CanDelete))]
    [NotifyPropertyChangedFor(nameof(Position))]
    public int _index;
    /// <summary>
    /// تعداد در لیست
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAdd))]
    [NotifyPropertyChangedFor(nameof(CanDelete))]
    [NotifyPropertyChangedFor(nameof(Position))]
    public int _count;

    /// <summary>
    ///  موقعیت
    /// </summary>
    public int Position => Index + 1;

    /// <summary>
    /// امکان افزودن حساب
    /// </summary>
    public bool CanAdd => Index == (Count - 1);

    /// <summary>
    /// امکان حذف حساب
    /// </summary>
    public bool CanDelete => (Count > 1) && (Index < (Count - 1));
}
