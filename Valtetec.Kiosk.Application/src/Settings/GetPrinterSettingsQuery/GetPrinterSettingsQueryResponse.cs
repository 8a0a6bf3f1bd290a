/*
 * Defines the printer settings response and converts it back into a PrinterConfigurations object
 * for code that works with the configuration model.
 */
using Valtetec.Kiosk.Common.Contracts.Print.Enums;
using Valtetec.Kiosk.Common.Contracts.Print.Models;

namespace Valtetec.Kiosk.Application.Settings.GetPrinterSettingsQuery;

public record GetPrinterSettingsQueryResponse(bool Enabled, PrinterProviderType ProviderType, PrinterConnectionType ConnectionType, string? IPAddress, int Port, string? PrinterName, int PaperWidth, bool HasAutoCut)
{
    /// <summary>
    /// Copies every field except Enabled, which has no counterpart here because the handler derives
    /// it from ProviderType.
    /// </summary>
    public PrinterConfigurations ToConfigurations()
    {
        return new PrinterConfigurations
        {
            ProviderType = ProviderType,
            ConnectionType = ConnectionType,
            IPAddress = IPAddress,
            Port = Port,
            PrinterName = PrinterName,
            PaperWidth = PaperWidth,
            HasAutoCut = HasAutoCut
        };
    }
}
