/*
 * Printer provider choices; 0 means none is chosen, and Mock is one of the options.
 */
namespace Valtetec.Kiosk.Common.Contracts.Print.Enums;

public enum PrinterProviderType
{
    None=0,
    Bixolon = 1,
    Meva=2,
    Delta=3,
    MJ8330 = 4,
    SmartPOS = 5,
    Mock = 6,
}
