using CommunityToolkit.Maui;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.LifecycleEvents;
using Microsoft.Maui.Storage;

using Valtetec.Kiosk.Application;
using Valtetec.Kiosk.Common;
using Valtetec.Kiosk.Common.MAUI.Configuration;
using Valtetec.Kiosk.Common.MAUI.Extensions;
using Valtetec.Kiosk.Common.MAUI.Localization;
using Valtetec.Kiosk.Common.MAUI.Navigation;
using Valtetec.Kiosk.Common.Payment.MAUI;
using Valtetec.Kiosk.Common.Payment.MAUI.Services;
using Valtetec.Kiosk.Common.Settings.MAUI;
using Valtetec.Kiosk.Integrations.Pharmaceuticals.Extensions;
using Valtetec.Kiosk.Logging.Extensions;
using Valtetec.Kiosk.Print.Extensions;
using Valtetec.Kiosk.Infrastructure;

using Payment.Platforms.Windows;
using Payment.Services.Flow;
using Payment.Services.Integrations;
using Payment.Services.Payment;
using Payment.Services.Pos;
using Payment.Services.Printing;
using Payment.Services.Scanner;
using Payment.ViewModels.Pages;
using Payment.Views.Pages;

namespace Payment;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();

		// Configuration is read from the assembly's embedded appsettings.json before other
		// registrations, so anything registered below can use it.
		builder.AddEmbeddedJsonConfiguration(typeof(MauiProgram).Assembly, "appsettings.json");
		builder
			.UseMauiApp<App>()
			.UseMauiCommunityToolkit()
			.RegisterViewModels()
			.RegisterViews()
			.RegisterValtetecMauiCommon()
			.RegisterSettings(GetSettingsOptions())
			.RegisterPayment((serviceProvider, options) =>
			{
				// The handler takes the provider passed to this callback, so the reset service is
				// looked up only when a reset actually happens, not while services are still being
				// registered.
				options.OnReset += () =>
				{
					var flowService = serviceProvider.GetRequiredService<IPaymentAppResetService>();
					return flowService.ResetToLandingAsync();
				};
			});

		builder.Services.RegisterInfrastructureServices();
		builder.Services.RegisterApplicationServices();
		builder.Services.AddValtetecLogging(FileSystem.AppDataDirectory);

		// Flow session, reset service and scanner input are singletons, so every page and the
		// scanner hook share one state for the whole app lifetime.
		builder.Services.AddSingleton<IPaymentFlowSession, PaymentFlowSession>();
		builder.Services.AddSingleton<IPaymentAppResetService, PaymentAppResetService>();
		builder.Services.AddSingleton<IBarcodeScannerInput, BarcodeScannerInput>();
		builder.Services.AddValtetecIntegrations();
		builder.Services.AddSingleton<IPaymentIntegrationConfigurationProvider, DatabasePaymentIntegrationConfigurationProvider>();
		builder.Services.AddSingleton<IPaymentIntegrationInitializer, PaymentIntegrationInitializer>();
		builder.Services.AddSingleton<IPaymentPageFlow, CommonPaymentPageFlow>();
		builder.Services.AddSingleton<IPaymentPosConfigurationProvider, DatabasePaymentPosConfigurationProvider>();
		builder.Services.AddSingleton<IPaymentPosInitializer, PaymentPosInitializer>();
		builder.Services.AddValtetecPrint();
		builder.Services.AddSingleton<IPaymentPrinterConfigurationProvider, DatabasePaymentPrinterConfigurationProvider>();
		builder.Services.AddSingleton<PaymentPrinterInitializer>();
		builder.Services.AddSingleton<PaymentReceiptFontProvider>();
		builder.Services.AddSingleton<PaymentReceiptDocumentFactory>();
		builder.Services.AddSingleton<IPaymentReceiptPrinter, PaymentReceiptPrinter>();
		builder.Services.AddSingleton<IWindowsKeyboardScannerHook, WindowsKeyboardScannerHook>();
#if WINDOWS
		builder.ConfigureLifecycleEvents(events =>
		{
			events.AddWindows(windows =>
			{
				windows.OnWindowCreated(window =>
				{
					WindowPlacementService.MoveToPortraitScreenAndFullscreen(window);

					// Resolved from the running app because lifecycle events are set up before the
					// service provider is built. If the app instance is missing, the hook stays
					// null and the window still opens, just without scanner capture.
					var scannerHook = IPlatformApplication.Current?.Services.GetRequiredService<IWindowsKeyboardScannerHook>();
					scannerHook?.Start();
					scannerHook?.SetWindowActive(true);

					// Deactivation alone turns scanner capture off; activation by click or by code
					// both turn it back on, so scans count only while the kiosk window has focus.
					window.Activated += (_, args) => scannerHook?.SetWindowActive(args.WindowActivationState != Microsoft.UI.Xaml.WindowActivationState.Deactivated);
					// The keyboard hook is stopped when the window closes so it does not keep
					// running after its window is gone.
					window.Closed += (_, _) => scannerHook?.Stop();
				});
			});
		});
#endif

		RegisterLocalization();

		return builder.Build();
	}

	private static MauiAppBuilder RegisterViewModels(this MauiAppBuilder builder)
	{
		// View models and pages are transient, so each navigation gets a fresh instance.
		builder.Services.AddTransient<SplashPageViewModel>();
		builder.Services.AddTransient<LandingPageViewModel>();
		builder.Services.AddTransient<BarcodeScanningPageViewModel>();
		builder.Services.AddTransient<PriceConfirmationPageViewModel>();

		return builder;
	}

	private static MauiAppBuilder RegisterViews(this MauiAppBuilder builder)
	{
		builder.Services.AddTransient<SplashPage>();
		builder.Services.AddTransient<LandingPage>();
		builder.Services.AddTransient<BarcodeScanningPage>();
		builder.Services.AddTransient<PriceConfirmationPage>();

		return builder;
	}

	private static SettingsOptions GetSettingsOptions()
	{
		SettingsOptions settingsOptions = new SettingsOptions()
		{
			KioskSettings = 
			{
				IsConnectionSettingsEditable = false,
				ShowSynchronizationActions = false,
				ShowSaveAction = true,
				RegisterKioskOnSave = false,
			}
		};

		// Leaving settings runs a full reset without waiting for it, so the session state left
		// over from the settings visit is cleared.
		settingsOptions.SettingsExited += _ => 
			IPlatformApplication.Current!.Services
			.GetRequiredService<IPaymentAppResetService>().ResetAsync();

		return settingsOptions;
	}

	private static void RegisterLocalization()
	{
		var resourceManager = new global::System.Resources.ResourceManager("Payment.Resources.Strings.AppResources", global::System.Reflection.Assembly.GetExecutingAssembly());
		Localization.Instance.RegisterResourceFactory(new ResourceFactory(resourceManager.GetString));
		// The resource factory must be registered before Init, so that the "fa-IR" culture
		// resolves strings from AppResources.
		Localization.Instance.Init("fa-IR");
	}
}
