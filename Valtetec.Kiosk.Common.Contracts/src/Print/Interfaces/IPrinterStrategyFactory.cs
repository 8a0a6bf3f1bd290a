/*
 * Builds an IPrinterService from a PrinterConfigurations value.
 */
using Valtetec.Kiosk.Common.Contracts.Print.Models;

namespace Valtetec.Kiosk.Common.Contracts.Print.Interfaces;

public interface IPrinterStrategyFactory
{
    IPrinterService Create(PrinterConfigurations config);
}
