/*
 * Supplies the fixed Mellat settings behind IPosSharedMetadata: a print width of 384, a 30-second
 * swipe grace period and a 120-second payment timeout, plus MellatResponseCodes for response
 * codes.
 */
using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Mellat;

public class MellatPrintMeasurements : IPrintMeasurments
{
    public int Width => 384;
    public int Height => -1;
    public int BottomMargin => 0;
}

public class MellatTimers: IPOSTimers
{
    public int SwipeGracePeriodSeconds => 30;
    public int PaymentTimeOutPeriodSeconds => 120;
}

public class MellatSharedMetadata: IPosSharedMetadata
{
    public IImportantResponses ResponseCodes { get; } 
    public IPrintMeasurments PrintMeasurment { get; }
    public IPOSTimers Timers { get; }
    /// <summary>
    /// Each instance builds its own three settings objects once, and the get-only properties keep
    /// returning those same objects.
    /// </summary>
    public MellatSharedMetadata()
    {
        ResponseCodes = new MellatResponseCodes();
        PrintMeasurment = new MellatPrintMeasurements();
        Timers = new MellatTimers();
    }

}
