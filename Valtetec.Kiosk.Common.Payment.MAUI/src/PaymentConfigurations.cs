/*
 * Adds the payment feature to a MAUI app in one builder call: payment options, the payment,
 * success and failure pages with their view models, four PcPos card-terminal providers and a
 * default receipt printer. Options are built lazily by the container, so the caller's callback
 * runs at first resolution and can read other services. Each provider is keyed by a
 * POSProviderTypes value and built by a factory that receives the service provider and a config.
 * Returns the same builder so calls can be chained.
 */
using CommunityToolkit.Maui.Converters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Payment.MAUI.Services;
using Valtetec.Kiosk.Common.Payment.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Payment.MAUI.Views.Pages;
using Valtetec.Kiosk.Payment.PcPos.Providers.Mellat;
using Valtetec.Kiosk.Payment.PcPos.Providers.Pasargad;
using Valtetec.Kiosk.Payment.PcPos.Providers.Parsian;
using Valtetec.Kiosk.Payment.PcPos.Providers.Saman;
using Valtetec.Kiosk.Payment.Services.Extensions;

namespace Valtetec.Kiosk.Common.Payment.MAUI;

public static class PaymentConfigurations
{
    public static MauiAppBuilder RegisterPayment(this MauiAppBuilder builder, Action<IServiceProvider, PaymentOptions>? configure = null)
    {
        FixToolkitXmlnsError();

        // Singleton factory runs once, on first resolution; with no callback the options keep
        // their defaults.
        builder.Services.AddSingleton(sp =>
        {
            var options = new PaymentOptions();
            configure?.Invoke(sp, options);
            return options;
        });

        // Transient, so each resolution yields a new page and view model and no state carries over
        // between payments.
        builder.Services.AddTransient<PaymentPage>();
        builder.Services.AddTransient<PaymentPageViewModel>();

        builder.Services.AddTransient<PaymentSuccessPage>();
        builder.Services.AddTransient<PaymentSuccessPageViewModel>();

        builder.Services.AddTransient<PaymentFailurePage>();
        builder.Services.AddTransient<PaymentFailurePageViewModel>();

        builder.Services.AddValtetecPaymentServices(options =>
        {
            // ActivatorUtilities passes config and fills the other constructor parameters from the
            // container.
            options.AddProvider(
                POSProviderTypes.Saman,
                "Saman PcPos",
                (serviceProvider, config) => ActivatorUtilities.CreateInstance<SamanService>(serviceProvider, config));

            // Built directly from config only; nothing is taken from the container.
            options.AddProvider(
                POSProviderTypes.Mellat,
                "Mellat PcPos",
                (serviceProvider, config) => new MellatService(config));

            options.AddProvider(
                POSProviderTypes.Parsian,
                "Parsian PcPos",
                (serviceProvider, config) => ActivatorUtilities.CreateInstance<ParsianService>(serviceProvider, config));

            // Both loggers are fetched explicitly; GetRequiredService throws if logging is not
            // registered.
            options.AddProvider(
                POSProviderTypes.Pasargad,
                "Pasargad PcPos",
                (serviceProvider, config) => new PasargadService(
                    config,
                    serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<PasargadService>>(),
                    serviceProvider.GetRequiredService<Microsoft.Extensions.Logging.ILogger<Valtetec.Kiosk.Payment.PcPos.Transport.TcpPcPosConnection>>()));
        });

        // Bridge between Payment and kiosk invoice printing; override with a real printer implementation after registration if needed.
        builder.Services.TryAddSingleton<IPaymentReceiptPrinter, NoOpPaymentReceiptPrinter>();

        return builder;
    }

    // Toolkit Converter Xmlns Bugfix.
    // I can't understand why this line removes the error but it does, so keep it here for now.
    private static void FixToolkitXmlnsError()
    {
        // The instance is discarded; only constructing it matters.
        _ = new InvertedBoolConverter();
    }
}
