/*
 * Runs app startup once the splash page loads. In order, it initializes the database, reloads
 * options and initializes the payment integration. It then reads the manager settings to apply the
 * theme colour and pick the first page. Each step is awaited before the next and logged as an
 * app-flow entry. An integration failure thrown as InvalidOperationException is logged and
 * skipped. Any other failure is logged and rethrown to ExecuteAsync along with the page's error
 * message.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Common.Logging.Interfaces;
using Valtetec.Kiosk.Common.Logging.Models;
using Valtetec.Kiosk.Common.MAUI.Navigation;
using Valtetec.Kiosk.Common.MAUI.Theme;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Application.Settings.GetManagerSettingsQuery;
using Payment.Services.Integrations;
using Payment.Views.Pages;

namespace Payment.ViewModels.Pages;

public partial class SplashPageViewModel : BaseViewModel<SplashPage>
{
    private readonly IDbContextInitializer _dbContextInitializer;
    private readonly IOptionService _optionService;
    private readonly INavigationService _navigationService;
    private readonly ILoggerService _logger;
    private readonly IPaymentIntegrationInitializer _integrationInitializer;
    private readonly MediatR.ISender _mediator;

    public SplashPageViewModel(
        IDbContextInitializer dbContextInitializer,
        IOptionService optionService,
        INavigationService navigationService,
        ILoggerService logger,
        IPaymentIntegrationInitializer integrationInitializer,
        MediatR.ISender mediator)
    {
        _dbContextInitializer = dbContextInitializer;
        _optionService = optionService;
        _navigationService = navigationService;
        _logger = logger;
        _integrationInitializer = integrationInitializer;
        _mediator = mediator;
    }

    protected override async Task OnLoadedAsync()
    {
        await ExecuteAsync(async () =>
        {
            try
            {
                _logger.LogAppFlow(new AppFlowEntry
                {
                    ScreenName = nameof(SplashPage),
                    Action = "StartupStarted"
                });

                _logger.LogInformation("Payment app startup started.");

                await _dbContextInitializer.InitializeAsync();
                _logger.LogAppFlow(new AppFlowEntry
                {
                    ScreenName = nameof(SplashPage),
                    Action = "DatabaseInitialized"
                });

                await _optionService.ReloadAsync();
                _logger.LogAppFlow(new AppFlowEntry
                {
                    ScreenName = nameof(SplashPage),
                    Action = "OptionsReloaded"
                });

                // Only InvalidOperationException is skipped here. Any other exception from the
                // integration reaches the outer catch and stops startup.
                try
                {
                    await _integrationInitializer.EnsureInitializedAsync();
                    _logger.LogAppFlow(new AppFlowEntry
                    {
                        ScreenName = nameof(SplashPage),
                        Action = "IntegrationInitialized"
                    });
                }
                catch (InvalidOperationException ex)
                {
                    _logger.LogInformation(
                        "Payment integration initialization skipped. " + ex.Message);
                }

                // The manager settings are read after the options reload. The colour is applied
                // before any navigation.
                var startupSettings = await _mediator.Send(new GetManagerSettingsQuery());
                AppThemeService.ApplyPrimaryColor(startupSettings.TemplateColor);

                _logger.LogInformation("Payment app startup completed.");

                // StartPage true opens the landing page. Otherwise startup goes straight to
                // barcode scanning.
                if (startupSettings.StartPage)
                {
                    await _navigationService.ReplaceAsync<LandingPageViewModel>();
                    return;
                }

                await _navigationService.ReplaceAsync<BarcodeScanningPageViewModel>();
            }
            catch (Exception ex)
            {
                _logger.LogError(
                    ex,
                    "Payment app startup failed.");
                // The exception is rethrown after logging, so ExecuteAsync still receives the
                // original exception.
                throw;
            }
        }, "خطا در راه‌اندازی برنامه");
    }
}
