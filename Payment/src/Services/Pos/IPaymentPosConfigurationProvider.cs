/*
 * Contract that supplies the POS settings as a POSConfigurations value.
 */
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Common.Settings.MAUI;

namespace Payment.Services.Pos;

public interface IPaymentPosConfigurationProvider
{
    POSConfigurations GetConfiguration();
}
