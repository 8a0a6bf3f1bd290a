/*
 * Three abstract bases choose which navigation contract a view model takes part in: none, a view
 * type alone, or a view type plus arguments, which ApplyArgs hands to OnApplyArgs before returning
 * this for chaining.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Valtetec.Kiosk.Common.MAUI.ViewModels;

public abstract class BaseViewModel : ViewModel;

public abstract class BaseViewModel<TView> : ViewModel<TView>, INavigationViewModel<TView>
    where TView : IView;

public abstract class BaseViewModel<TView, TArgs> : ViewModel<TView>, INavigationViewModelArgs<TView, TArgs>
    where TView : IView
{
    public abstract void OnApplyArgs(TArgs args);

    public INavigationViewModelArgs<TView, TArgs> ApplyArgs(TArgs args)
    {
        OnApplyArgs(args);
        return this;
    }
}
