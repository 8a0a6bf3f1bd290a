/*
 * Adds page lifecycle hooks and view lookup: subclasses override OnLoadedAsync and
 * OnUnloadedAsync, which the page reaches through the explicitly implemented IPageViewModel
 * commands.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Valtetec.Kiosk.Common.MAUI.Localization;

namespace Valtetec.Kiosk.Common.MAUI.ViewModels
{
    public abstract class FormViewModel<TView> : FormViewModel, IPageViewModel
        where TView : IView
    {
        /// <summary>
        /// A new command is built on every read of the property, wrapping the overridable hook.
        /// </summary>
        IAsyncRelayCommand IPageViewModel.LoadedCommand => new AsyncRelayCommand(OnLoadedAsync);
        IAsyncRelayCommand IPageViewModel.UnloadedCommand => new AsyncRelayCommand(OnUnloadedAsync);

        protected virtual Task OnLoadedAsync() => Task.CompletedTask;
        protected virtual Task OnUnloadedAsync() => Task.CompletedTask;
        internal TView GetView() => IPlatformApplication.Current!.Services.GetRequiredService<TView>();
    }
}
