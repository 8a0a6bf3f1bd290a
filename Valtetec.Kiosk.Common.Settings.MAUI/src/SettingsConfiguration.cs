/*
 * Wires the settings module into a MAUI app through one builder extension. It first instantiates a
 * toolkit converter, then registers the caller's options as a singleton. It then adds the settings
 * view models, forms and pages to the container and returns the same builder so calls can be
 * chained. Nearly every type is transient; the one exception is the device-access bottom sheet
 * view model.
 */
using CommunityToolkit.Maui.Converters;
using Microsoft.Extensions.DependencyInjection;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

namespace Valtetec.Kiosk.Common.Settings.MAUI;

public static class SettingsConfiguration
{
    /// <summary>
    /// Options are registered with AddSingleton as an instance, so every consumer that resolves
    /// SettingsOptions receives this exact object. Changes made to it after registration are
    /// therefore seen everywhere.
    /// </summary>
    public static MauiAppBuilder RegisterSettings(this MauiAppBuilder builder, SettingsOptions options)
    {
        // Runs before any service registration, so the converter assembly is already loaded by the
        // time pages are resolved and their XAML is parsed.
        FixToolkitXmlnsError();
        builder.Services.AddSingleton(options);

        builder.Services.RegisterViewModels();

        builder.Services.RegisterViews();

        return builder;
    }

    #region [ Private ]

    #region [ Methods ]

    /// <summary>
    /// Transient registration gives each resolution a new view model or form, so form state does
    /// not carry over from an earlier page instance.
    /// </summary>
    private static void RegisterViewModels(this IServiceCollection services)
    {
        // Settings page view model and forms
        services.AddTransient<SettingPageViewModel>();
        services.AddTransient<GeneralSettingsPageViewModel>();
        services.AddTransient<KioskSettingsForm>();
        services.AddTransient<SchedulesSettingsForm>();
        services.AddTransient<AppearanceSettingsForm>();
        services.AddTransient<LogListPageViewModel>();
        services.AddTransient<PrinterSettingsForm>();
        services.AddTransient<ApplicationInformationPageViewModel>();
        // POS Settings page view model and forms
        services.AddTransient<POSSettingsPageViewModel>();
        services.AddTransient<POSSettingsGeneralForm>();
        services.AddTransient<POSSettingsAccountsForm>();
        // Manager Settings page view model and forms
        services.AddTransient<ManagerSettingsPageViewModel>();
        services.AddTransient<ManagerGeneralSettingsForm>();
        services.AddTransient<ManagerSMSPanelSettingsForm>();
        services.AddTransient<ManagerAppearanceSettingsForm>();
        services.AddTransient<IntegrationSettingsForm>();

        // The one singleton here: a single instance lives for the container's lifetime, so its
        // state persists between openings of the bottom sheet.
        services.AddSingleton<KioskDeviceAccessBottomSheetViewModel>();
    }

    /// <summary>
    /// Pages are transient too, so each navigation that resolves a page from the container builds a
    /// new page instance.
    /// </summary>
    private static void RegisterViews(this IServiceCollection services)
    {
        // Settings page and its forms
        services.AddTransient<SettingsPage>();
        services.AddTransient<GeneralSettingsPage>();
        services.AddTransient<KioskSettingsPage>();
        services.AddTransient<SchedulesPage>();
        services.AddTransient<AppearanceSettingsPage>();
        services.AddTransient<LogListPage>();
        services.AddTransient<PrinterSettingsPage>();
        services.AddTransient<ApplicationInformationPage>();
        // POS Settings page and its forms
        services.AddTransient<POSSettingsPage>();
        services.AddTransient<POSSettingsGeneralPage>();
        services.AddTransient<POSSettingsAccountsPage>();
        // Manager Settings page and its forms
        services.AddTransient<ManagerSettingsPage>();
        services.AddTransient<ManagerGeneralSettingsPage>();
        services.AddTransient<ManagerSMSPanelSettingsPage>();
        services.AddTransient<ManagerAppearanceSettingsPage>();
        services.AddTransient<IntegrationSettingsPage>();
    }

    private static void FixToolkitXmlnsError()
    {
        // Forces loading the CommunityToolkit.Maui.Converters assembly so the XAML namespace resolves.
        _ = new InvertedBoolConverter();
    }

    #endregion Methods

    #endregion [ Private ]
}
