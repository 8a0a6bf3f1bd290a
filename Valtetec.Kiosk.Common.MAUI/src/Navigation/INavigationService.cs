using Microsoft.Maui;
using Valtetec.Kiosk.Common.MAUI.ViewModels;

namespace Valtetec.Kiosk.Common.MAUI.Navigation;

/// <summary>
/// Page navigation driven by view model types; each page is resolved from its view model type, and
/// argument overloads hand the args to the view model.
/// </summary>
public interface INavigationService
{
    /// <summary>
    /// <para>Navigate back to previous page.</para>
    /// <para>This function is not thread safe hence it is wrapped in main thread.</para>
    /// </summary>
    /// <returns>A task</returns>
    Task BackAsync();

    /// <summary>
    /// <para>Push a page on the navigation stack provided by <typeparamref name="TVM"/>.</para>
    /// <para>This function is not thread safe hence it is wrapped in main thread.</para>
    /// </summary>
    /// <returns>A task.</returns>
    /// <typeparam name="TVM">The type of view model that inherits from <see cref="NavigationViewModel"/></typeparam>
    Task GoToAsync<TVM>() where TVM : INavigationViewModel<IView>;

    /// <summary>
    /// <para>Push a page with <paramref name="args"/> on the navigation stack provided by <typeparamref name="TVM"/>.</para>
    /// <para>This function is not thread safe hence it is wrapped in main thread.</para>
    /// </summary>
    /// <returns>A task.</returns>
    /// <typeparam name="TVM">The type of view model that inherits from <see cref="NavigationViewModel"/></typeparam>
    Task GoToAsync<TVM, TArgs>(TArgs args) where TVM : INavigationViewModelArgs<IView, TArgs>;

    /// <summary>
    /// Clears the navigation stack without pushing a new page.
    /// </summary>
    Task ResetAsync();

    /// <summary>
    /// <para>Clears the navigation stack and navigate to a new page.</para>
    /// <para>This function is not thread safe hence it is wrapped in main thread.</para>
    /// </summary>
    /// <returns>A task.</returns>
    Task ResetAsync<TVM>() where TVM : INavigationViewModel<IView>;

    /// <summary>
    /// <para>Clears the navigation stack and navigate to a new page with <paramref name="args"/>.</para>
    /// <para>This function is not thread safe hence it is wrapped in main thread.</para>
    /// </summary>
    /// <returns>A task.</returns>
    Task ResetAsync<TVM, TArgs>(TArgs args) where TVM : INavigationViewModelArgs<IView, TArgs>;

    /// <summary>
    /// <para>Replace the current page with a new page.</para>
    /// <para>This function is not thread safe hence it is wrapped in main thread.</para>
    /// </summary>
    /// <returns>A task.</returns>
    /// <typeparam name="TVM">The type of view model that inherits from <see cref="NavigationViewModel"/></typeparam>
    Task ReplaceAsync<TVM>() where TVM : INavigationViewModel<IView>;

    /// <summary>
    /// <para>Replace the current page with a new page with <paramref name="args"/>.</para>
    /// <para>This function is not thread safe hence it is wrapped in main thread.</para>
    /// </summary>
    /// <returns>A task.</returns>
    /// <typeparam name="TVM">The type of view model that inherits from <see cref="NavigationViewModel"/></typeparam>
    Task ReplaceAsync<TVM, TArgs>(TArgs args) where TVM : INavigationViewModelArgs<IView, TArgs>;
}
