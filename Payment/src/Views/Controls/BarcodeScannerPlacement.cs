/*
 * Screen positions available for placing the barcode scanner view.
 */
namespace Payment.Views.Controls;

public enum BarcodeScannerPlacement
{
    LeftSide,
    BottomCenter,
    BottomRight
}
