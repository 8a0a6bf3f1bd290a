/*
 * Internal contract giving a page view model async commands for loaded and unloaded.
 */
#pragma warning disable S101, S100

using CommunityToolkit.Mvvm.Input;

namespace Valtetec.Kiosk.Common.MAUI.ViewModels;

internal interface IPageViewModel
{
    internal IAsyncRelayCommand LoadedCommand { get; }

    internal IAsyncRelayCommand UnloadedCommand { get; }
}
