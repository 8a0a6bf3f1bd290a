/*
 * Builds an IPosService from a POSConfigurations value.
 */
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;

public interface IPosStrategyFactory
{
    IPosService Create(POSConfigurations config);
}
