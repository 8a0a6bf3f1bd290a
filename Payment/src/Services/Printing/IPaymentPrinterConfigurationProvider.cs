/*
 * Contract that supplies printer settings as a PrinterConfigurations value.
 */
using Valtetec.Kiosk.Common.Contracts.Print.Models;

namespace Payment.Services.Printing;

public interface IPaymentPrinterConfigurationProvider
{
    PrinterConfigurations GetConfiguration();
}
