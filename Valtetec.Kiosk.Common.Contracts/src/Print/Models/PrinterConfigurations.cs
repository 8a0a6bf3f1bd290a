/*
 * Holds printer connection and paper settings. Every property is init-only and falls back to the
 * default shown when left unset.
 */
using Valtetec.Kiosk.Common.Contracts.Print.Enums;

namespace Valtetec.Kiosk.Common.Contracts.Print.Models;

public class PrinterConfigurations
{
    public PrinterConnectionType ConnectionType { get; init; }
    public PrinterProviderType ProviderType { get; init; } = PrinterProviderType.Bixolon;
    public string IPAddress { get; init; } = "192.168.1.100";
    public int Port { get; init; } = 9100;
    public string PrinterName { get; init; } = "SRP-330II";
    public int PaperWidth { get; init; } = 512;
    public bool HasAutoCut { get; init; } = true;
}
