/*
 * Horizontal alignment of receipt content; implicit values run Left 0, Center 1, Right 2.
 */
namespace Valtetec.Kiosk.Common.Contracts.Print.Enums;

public enum ReceiptAlignment
{
    Left,
    Center,
    Right
}
