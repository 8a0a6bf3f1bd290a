/*
 * These navigation contracts have an internal GetView that resolves the view from the app's
 * service container on each call. GetRequiredService throws if TView is not registered. ApplyArgs
 * returns the contract so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;

namespace Valtetec.Kiosk.Common.MAUI.ViewModels;

public interface INavigationViewModel<out TView> where TView : IView
{
    internal TView GetView() => IPlatformApplication.Current!.Services.GetRequiredService<TView>();
}

public interface INavigationViewModelArgs<out TView, in TArgs> where TView : IView
{
    internal TView GetView() => IPlatformApplication.Current!.Services.GetRequiredService<TView>();

    INavigationViewModelArgs<TView, TArgs> ApplyArgs(TArgs args);
}
