/*
 * Wires the shared kiosk UI library into a MAUI app in one call. It registers the theme, file,
 * toast, navigation, interaction and settings services as singletons. It also configures
 * Syncfusion, the handler mappings, the platform services and the IRANSansX fonts, then returns
 * the same builder for chaining.
 */
using CommunityToolkit.Maui.Converters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Hosting;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Common.MAUI.FileService;
using Valtetec.Kiosk.Common.MAUI.Interaction;
using Valtetec.Kiosk.Common.MAUI.Navigation;
using Valtetec.Kiosk.Common.MAUI.SettingsStorage;
using Valtetec.Kiosk.Common.MAUI.Theme;
using Valtetec.Kiosk.Common.MAUI.Toast;
using Syncfusion.Maui.Core.Hosting;
using Syncfusion.Maui.Toolkit.Hosting;
using Valtetec.Kiosk.Common.MAUI.ViewModels;

namespace Valtetec.Kiosk.Common.MAUI.Extensions
{
    public static class ValtetecMAUICommonExtensions
    {
        public static MauiAppBuilder RegisterValtetecMauiCommon(this MauiAppBuilder builder)
        {
            FixToolkitXmlnsError();

            // Services
            builder.Services.AddSingleton<AppThemeService>();
            // LocalFileStorage depends on IPathProvider, so both must be registered; singletons
            // are built on first resolve, so their order here does not matter.
            builder.Services.AddSingleton<IPathProvider, PathProvider>();
            builder.Services.AddSingleton<IFileStorage, LocalFileStorage>();

            builder.ConfigureSyncfusionToolkit()
                .ConfigureSyncfusionCore()
                .RegisterHandlerExtensions()
                .RegisterPlatofromServices()
                .ConfigureFonts(fonts =>
                {
                    fonts.AddIranSansX();
                });

            builder.Services.AddSingleton<IToastService, CustomToastService>();
            builder.Services.AddSingleton<INavigationService, NavigationService>();
            builder.Services.AddSingleton<IUserInteractionService, UserInteractionService>();
            builder.Services.AddSingleton<IApplicationSettingsStorage, ApplicationSettingsStorage>();
            builder.Services.AddSingleton<ContinueSessionBottomSheetViewModel>();

            return builder;
        }

        /// <summary>
        /// Creates and discards a CommunityToolkit.Maui converter so that library's assembly is
        /// loaded, letting XAML that declares the toolkit's namespace resolve it.
        /// </summary>
        private static void FixToolkitXmlnsError()
        {
            _ = new InvertedBoolConverter();
        }
    }
}
