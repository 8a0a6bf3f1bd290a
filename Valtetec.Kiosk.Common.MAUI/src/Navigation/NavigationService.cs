using Microsoft.Extensions.Logging;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.MAUI.Helpers;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Valtetec.Kiosk.Common.MAUI.Navigation
{
    public class NavigationService : INavigationService
    {
        #region Members

        private readonly ILogger<NavigationService> _logger;
        #endregion

        #region Constructor

        public NavigationService(ILogger<NavigationService> logger)
        {
            this._logger = logger;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the active navigation instance from the root page.
        /// Ensures strict NavigationPage management.
        /// </summary>
        private static INavigation Navigation
        {
            get
            {
                // Only the first window is consulted, and the root is re-read on every access, so
                // each call sees the current root page.
                var rootPage = Microsoft.Maui.Controls.Application.Current.Windows[0].Page;

                // If the root page is not a NavigationPage, navigation is invalid
                if (rootPage is NavigationPage nav)
                    return nav.Navigation;

                // Failing here stops every navigation call before it can touch a stack that is not
                // a NavigationPage.
                throw new InvalidOperationException(
                    $"Root page must be a NavigationPage. Current root: {rootPage?.GetType().Name ?? "null"}");
            }
        }
        #endregion

        #region Builder

        /// <summary>
        /// Resolves a ViewModel from the DI container.
        /// </summary>
        /// <typeparam name="TVM">ViewModel type implementing INavigationViewModel.</typeparam>
        private static INavigationViewModelArgs<IView, TArgs> GetViewModel<TVM, TArgs>() where TVM : INavigationViewModelArgs<IView, TArgs>
        {
            // Resolve ViewModel from DI container
            return IPlatformApplication.Current.Services.GetRequiredService<TVM>();
        }

        private static INavigationViewModel<IView> GetViewModel<TVM>() where TVM : INavigationViewModel<IView>
        {
            // Resolve ViewModel from DI container
            return IPlatformApplication.Current.Services.GetRequiredService<TVM>();
        }

        /// <summary>
        /// Applies One UI specific settings to a page (hide header, back button, etc.)
        /// </summary>
        private static Page PreparePage(Page page)
        {
            // Bars are hidden for both NavigationPage and Shell hosting, so the page shows no
            // header or back control either way.
            NavigationPage.SetHasNavigationBar(page, false);
            NavigationPage.SetHasBackButton(page, false);

            Shell.SetNavBarIsVisible(page, false);       // For Shell-based navigation
            Shell.SetBackButtonBehavior(page, new BackButtonBehavior { IsVisible = false, IsEnabled = false }); // For modal pages

            return page;
        }

        #endregion

        #region Navigation Methods

        /// <summary>
        /// Pops the current page and returns to the previous one.
        /// </summary>
        public async Task BackAsync()
        {
            this._logger.LogInformation("Navigation Back started. CurrentPage={CurrentPage}", Navigation.NavigationStack.LastOrDefault()?.GetType().Name);

            // PopAsync hands back the removed page, so it can be detached from its view model
            // after it leaves the stack.
            var removedPage = await Navigation.PopAsync(animation);           
            ReleasePage(removedPage);

            this._logger.LogInformation("Navigation Back completed. CurrentPage={CurrentPage}", Navigation.NavigationStack.LastOrDefault()?.GetType().Name);
        }

        /// <summary>
        /// Navigates to a new page using the default ViewModel constructor.
        /// </summary>
        public async Task GoToAsync<TVM>() where TVM : INavigationViewModel<IView>
        {
            this._logger.LogInformation("Navigation GoTo started. ViewModel={ViewModel}", typeof(TVM).Name);

            var vm = GetViewModel<TVM>();

            // GetView must return a Page; any other view fails this cast before anything is
            // pushed.
            var page = PreparePage((Page)vm.GetView());
            page.BindingContext = vm;
            await Navigation.PushAsync(page, animation);

            this._logger.LogInformation("Navigation GoTo completed. ViewModel={ViewModel} Page={Page}", typeof(TVM).Name, page.GetType().Name);
        }

        /// <summary>
        /// Navigates to a new page with arguments passed to the ViewModel via ApplyArgs.
        /// </summary>
        public async Task GoToAsync<TVM, TArgs>(TArgs args) where TVM : INavigationViewModelArgs<IView, TArgs>
        {
            this._logger.LogInformation("Navigation GoTo started. ViewModel={ViewModel} ArgsType={ArgsType}", typeof(TVM).Name, typeof(TArgs).Name);

            var vm = GetViewModel<TVM, TArgs>();
            // Args are applied before the view is requested and bound, so the page's first
            // bindings already see them.
            vm.ApplyArgs(args);

            var page = PreparePage((Page)vm.GetView());
            page.BindingContext = vm;
            await Navigation.PushAsync(page, animation);

            this._logger.LogInformation("Navigation GoTo completed. ViewModel={ViewModel} Page={Page}", typeof(TVM).Name, page.GetType().Name);
        }

        /// <summary>
        /// Replaces the current page with a new one without animation (for flow transitions).
        /// </summary>
        public async Task ReplaceAsync<TVM>() where TVM : INavigationViewModel<IView>
        {
            this._logger.LogInformation("Navigation Replace started. ViewModel={ViewModel}", typeof(TVM).Name);

            var vm = GetViewModel<TVM>();
            var page = PreparePage((Page)vm.GetView());
            page.BindingContext = vm;
            // The new page goes directly under the current top, and popping the top reveals it.
            // Example: [A, B] becomes [A, C, B], then [A, C]. The stack must not be empty.
            Navigation.InsertPageBefore(page, Navigation.NavigationStack[Navigation.NavigationStack.Count - 1]);
            // BackAsync also clears the binding context of the replaced page.
            await BackAsync();

            this._logger.LogInformation("Navigation Replace completed. ViewModel={ViewModel}", typeof(TVM).Name);
        }

        /// <summary>
        /// Replaces the current page with a new one including argument injection.
        /// </summary>
        public async Task ReplaceAsync<TVM, TArgs>(TArgs args) where TVM : INavigationViewModelArgs<IView, TArgs>
        {
            this._logger.LogInformation("Navigation Replace started. ViewModel={ViewModel} ArgsType={ArgsType}", typeof(TVM).Name, typeof(TArgs).Name);

            var vm = GetViewModel<TVM, TArgs>();
            vm.ApplyArgs(args);

            var page = PreparePage((Page)vm.GetView());
            page.BindingContext = vm;
            Navigation.InsertPageBefore(page, Navigation.NavigationStack[Navigation.NavigationStack.Count - 1]);
            await BackAsync();

            this._logger.LogInformation("Navigation Replace completed. ViewModel={ViewModel}", typeof(TVM).Name);
        }

        /// <summary>
        /// Reset to Root Page.
        /// Releases all intermediate pages to prevent memory leaks.
        /// </summary>
        public async Task ResetAsync()
        {
            this._logger.LogInformation("Navigation Reset to root started");

            // Grab pages to remove (everything except the root page at index 0)
            Page[] removedPages = Navigation.NavigationStack.Skip(1).ToArray();
            // Pop back to root without animation
            await Navigation.PopToRootAsync(animation);
            // Release side effects for all removed pages
            foreach (var page in removedPages)
                ReleasePage(page);

            this._logger.LogInformation("Navigation Reset to root completed");
        }

        /// <summary>
        /// Reset to a specific ViewModel.
        /// The new page replaces the root, and the old page is released to prevent leaks.
        /// </summary>
        public async Task ResetAsync<TVM>() where TVM : INavigationViewModel<IView>
        {
            this._logger.LogInformation("Navigation Reset started. ViewModel={ViewModel}", typeof(TVM).Name);

            var vm = GetViewModel<TVM>();
            var page = PreparePage((Page)vm.GetView());
            page.BindingContext = vm;
            // The new page becomes index 0, so the old root moves up and is popped with the rest.
            // Example: [R, X, Y] becomes [N, R, X, Y]; R, X and Y are released, leaving [N].
            Navigation.InsertPageBefore(page, Navigation.NavigationStack[0]);

            // Grab pages to remove (everything except the root page at index 0)
            Page[] removedPages = Navigation.NavigationStack.Skip(1).ToArray();
            // Pop back to root without animation
            await Navigation.PopToRootAsync(animation);
            // Release side effects for all removed pages
            foreach (var oldPage in removedPages)
                ReleasePage(oldPage);

            this._logger.LogInformation("Navigation Reset completed. ViewModel={ViewModel}", typeof(TVM).Name);
        }

        /// <summary>
        /// Reset with ViewModel and pass-through arguments.
        /// The new page replaces the root, and the old page is released to prevent leaks.
        /// </summary>
        public async Task ResetAsync<TVM, TArgs>(TArgs args) where TVM : INavigationViewModelArgs<IView, TArgs>
        {
            this._logger.LogInformation("Navigation Reset started. ViewModel={ViewModel} ArgsType={ArgsType}", typeof(TVM).Name, typeof(TArgs).Name);

            var vm = GetViewModel<TVM, TArgs>();
            vm.ApplyArgs(args);

            var page = PreparePage((Page)vm.GetView());
            page.BindingContext = vm;
            Navigation.InsertPageBefore(page, Navigation.NavigationStack[0]);

            // Grab pages to remove (everything except the root page at index 0)
            Page[] removedPages = Navigation.NavigationStack.Skip(1).ToArray();
            // Pop back to root without animation
            await Navigation.PopToRootAsync(animation);
            // Release side effects for all removed pages
            foreach (var oldPage in removedPages)
                ReleasePage(oldPage);

            this._logger.LogInformation("Navigation Reset completed. ViewModel={ViewModel}", typeof(TVM).Name);
        }

        /// <summary>
        /// Releases a page that is no longer needed by clearing its binding context.
        /// </summary>
        static void ReleasePage(Page page)
        {
            // 1️⃣ Ignore nulls
            if (page == null)
                return;

            // Clearing the binding context detaches the view model from the removed page.
            page.BindingContext = null;
        }

        #endregion

        
        #region Animation

        /// <summary>
        /// Controls default animation for push/pop operations.
        /// </summary>
        private static readonly bool animation = false;
        #endregion
    }
}
