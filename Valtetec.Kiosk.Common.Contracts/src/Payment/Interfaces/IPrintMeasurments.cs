/*
 * Three integer print dimensions: width, height and bottom margin.
 */
namespace Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;

public interface IPrintMeasurments
{
    int Width { get; }
    int Height { get; }
    int BottomMargin { get; }
}
