/*
 * Gives kiosk pages a shared frame: it applies the BaseContentPage template, resolves the toast
 * and user-interaction services from the app's services, and wires commands for restart, error
 * dismissal and touch activity. While the page is visible it listens for toast requests and shows
 * them in the ToastHost found in its visual tree. Each appear or disappear runs the view model's
 * LoadedCommand or UnloadedCommand. Errors are cleared through the view model's ErrorHandler, and
 * Restart reruns the load step.
 */
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using IServiceProvider = System.IServiceProvider;

namespace Valtetec.Kiosk.Common.MAUI.Controls
{
    /// <summary>
    /// Base content page that provides common error handling functionality
    /// </summary>
    public class BaseContentPage<TViewModel> : ContentPage where TViewModel : IBaseViewModel
    {
        private readonly Toast.IToastService? _toastService;
        private readonly Interaction.IUserInteractionService? _userInteractionService;
        /// <summary>
        /// Keeps subscribe and unsubscribe paired so OnToastRequested is attached at most once,
        /// even if OnAppearing runs again without an OnDisappearing in between.
        /// </summary>
        private bool _isToastSubscribed;

        /// <summary>
        /// Hides the base property with a typed cast, which throws if the context is set to an
        /// object that is not a TViewModel.
        /// </summary>
        public TViewModel BindingContext => (TViewModel)base.BindingContext;
        public ICommand RestartCommand { get; }
        public ICommand DismissErrorCommand { get; }
        /// <summary>
        /// Bound by the page template's pointer hook: a touch anywhere on the page restarts the
        /// inactivity timers.
        /// </summary>
        public ICommand UserInteractionCommand { get; }
        public BaseContentPage()
        {
            RestartCommand = new Command(Restart);
            DismissErrorCommand = new Command(DismissError);
            UserInteractionCommand = new Command(() => _userInteractionService?.NotifyUserInteraction());
            // The frame with the ToastHost and the error overlay (Styles.LoadBaseContentPageTemplate).
            SetDynamicResource(ControlTemplateProperty, "BaseContentPageTemplate");

            // Both services are looked up once, here in the constructor. If the application or its
            // handler is not ready yet, the field stays null, and this page then never subscribes
            // to toasts.
            _toastService = Microsoft.Maui.Controls.Application.Current
                ?.Handler
                ?.MauiContext
                ?.Services
                ?.GetService<Toast.IToastService>();
            _userInteractionService = IPlatformApplication.Current?.Services.GetService<Interaction.IUserInteractionService>();
        }
        protected override void OnAppearing()
        {
            // Subscribing before the load command runs lets a toast requested during loading reach
            // this page.
            SubscribeToToastService();
            HandleLoaded();
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            // A hidden page stops listening so it no longer picks up toast requests.
            UnsubscribeFromToastService();
            HandleUnloaded();
            base.OnDisappearing();
        }

        private void SubscribeToToastService()
        {
            if (_toastService is null || _isToastSubscribed)
            {
                return;
            }

            _toastService.ToastRequested += OnToastRequested;
            _isToastSubscribed = true;
        }

        private void UnsubscribeFromToastService()
        {
            if (_toastService is null || !_isToastSubscribed)
            {
                return;
            }

            _toastService.ToastRequested -= OnToastRequested;
            _isToastSubscribed = false;
        }

        /// <summary>
        /// Called when the page is loaded.
        /// Executes the ViewModel's LoadedCommand when it can execute.
        /// </summary>
        private void HandleLoaded()
        {
            if (BindingContext is not IPageViewModel pageViewModel) return;
            // A null command compares as null, not true, so it is skipped just like one that
            // cannot execute.
            if (pageViewModel.LoadedCommand?.CanExecute(null) != true) return;
            pageViewModel.LoadedCommand.Execute(null);
        }

        /// <summary>
        /// Called when the page is unloaded.
        /// Executes the ViewModel's UnloadedCommand when it can execute.
        /// </summary>
        private void HandleUnloaded()
        {
            if (BindingContext is not IPageViewModel pageViewModel) return;
            if (pageViewModel.UnloadedCommand?.CanExecute(null) != true) return;
            pageViewModel.UnloadedCommand.Execute(null);
        }

        private void DismissError()
        {
            BindingContext.ErrorHandler.ClearError();
        }

        private void Restart()
        {
            BindingContext.ErrorHandler.ClearError();
            HandleLoaded();
        }

        private async void OnToastRequested(object? sender, AppToastRequestedEventArgs e)
        {
            // Only a request that TryHandle accepts is shown; otherwise this page neither
            // completes nor fails it.
            if (!e.TryHandle())
            {
                return;
            }

            // The handler is async void, so this catch is what keeps a failure from escaping; the
            // failure is reported through e.Fail instead.
            try
            {
                await MainThread.InvokeOnMainThreadAsync(async () =>
                {
                    var host = FindToastHost();
                    if (host is null)
                    {
                        // With no ToastHost the toast is dropped, yet e.Complete still runs
                        // afterwards.
                        return;
                    }

                    await host.AddAsync(e.Options ?? new ToastOptions());
                });

                e.Complete();
            }
            catch (Exception ex)
            {
                e.Fail(ex);
            }
        }

        private ToastHost? FindToastHost()
        {
            return this.GetVisualTreeDescendants().OfType<ToastHost>().FirstOrDefault();
        }

    }
}
