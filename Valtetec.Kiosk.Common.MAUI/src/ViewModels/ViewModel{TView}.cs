/*
 * Exposes load and unload commands for the view. Each read of a command property builds a new
 * AsyncRelayCommand over the overridable hooks, which do nothing by default.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui;

namespace Valtetec.Kiosk.Common.MAUI.ViewModels;

public abstract class ViewModel<TView> : ViewModel, IPageViewModel where TView : IView
{
    IAsyncRelayCommand IPageViewModel.LoadedCommand => new AsyncRelayCommand(OnLoadedAsync);

    IAsyncRelayCommand IPageViewModel.UnloadedCommand => new AsyncRelayCommand(OnUnloadedAsync);

    protected virtual Task OnLoadedAsync() => Task.CompletedTask;

    protected virtual Task OnUnloadedAsync() => Task.CompletedTask;
}
