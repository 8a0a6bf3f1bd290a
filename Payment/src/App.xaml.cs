/*
 * Builds the app's navigation stack when the app is constructed. The splash page and its view
 * model are resolved from the service provider and bound together, and the page's navigation
 * chrome is hidden. The page then becomes the root of a NavigationPage with transparent bar
 * colors, and CreateWindow wraps that stored stack in a window.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Payment.ViewModels.Pages;
using Payment.Views.Pages;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Payment;

public partial class App : Application
{
    private readonly NavigationPage _nav;

    public App(IServiceProvider serviceProvider)
    {
        InitializeComponent();

        var splashPage = serviceProvider.GetRequiredService<SplashPage>();
        var splashViewModel = serviceProvider.GetRequiredService<SplashPageViewModel>();
        ((BindableObject)splashPage).BindingContext = splashViewModel;

        ConfigurePage(splashPage);

        _nav = new NavigationPage(splashPage)
        {
            BarBackgroundColor = Colors.Transparent,
            BarTextColor = Colors.Transparent
        };
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window(_nav);
    }

    private static void ConfigurePage(Page page)
    {
        // Hides the bar and back button under both NavigationPage and Shell hosting, whichever
        // container shows the page.
        NavigationPage.SetHasNavigationBar(page, false);
        NavigationPage.SetHasBackButton(page, false);
        Shell.SetNavBarIsVisible(page, false);
        Shell.SetBackButtonBehavior(page, new BackButtonBehavior
        {
            IsVisible = false,
            IsEnabled = false
        });
    }
}
