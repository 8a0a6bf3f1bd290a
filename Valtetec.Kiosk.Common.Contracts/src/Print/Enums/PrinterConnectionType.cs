/*
 * How a printer is attached: USB (0), TCP/IP (1) or internal (2).
 */
namespace Valtetec.Kiosk.Common.Contracts.Print.Enums;

public enum PrinterConnectionType
{
    Usb =0,
    TcpIp =1,
    Internal = 2,
}
