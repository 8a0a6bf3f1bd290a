/*
 * Adds typed navigation arguments: ApplyArgs passes them to the subclass's OnApplyArgs and returns
 * the same instance so calls can be chained.
 */
using Microsoft.Maui;

namespace Valtetec.Kiosk.Common.MAUI.ViewModels;

public abstract class BaseFormViewModel<TView, TArgs> : BaseFormViewModel<TView>, INavigationViewModelArgs<TView, TArgs> where TView : IView
{
    public INavigationViewModelArgs<TView, TArgs> ApplyArgs(TArgs args)
    {
        OnApplyArgs(args);
        return this;
    }

    public abstract void OnApplyArgs(TArgs args);
}
