/*
 * Registers the three print interfaces as singletons on a service collection and returns the same
 * collection for chaining. TryAddSingleton skips any interface that already has a registration, so
 * an implementation added before this call is kept.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Valtetec.Kiosk.Common.Contracts.Print.Interfaces;
using Valtetec.Kiosk.Print.DocumentBuilder;
using Valtetec.Kiosk.Print.Services;

namespace Valtetec.Kiosk.Print.Extensions
{
    public static class ValtetecPrintExtensions
    {
        public static IServiceCollection AddValtetecPrint(this IServiceCollection services)
        {
            ArgumentNullException.ThrowIfNull(services);

            services.TryAddSingleton<IPrinterServiceManager, PrinterServiceManager>();
            services.TryAddSingleton<IPrinterStrategyFactory, UnifiedPrinterFactory>();
            services.TryAddSingleton<IReceiptRenderer, SkiaReceiptRenderer>();

            return services;
        }
    }
}
