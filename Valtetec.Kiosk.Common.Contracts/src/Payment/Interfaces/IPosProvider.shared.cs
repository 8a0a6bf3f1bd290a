/*
 * Per-provider POS metadata: response codes, print measurements, timers and capabilities.
 */
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;

public interface IPosSharedMetadata
{
    IImportantResponses ResponseCodes { get; }
    IPrintMeasurments PrintMeasurment { get; }
    IPOSTimers Timers { get; }
    /// <summary>
    /// Unless overridden, returns the shared Unknown instance, whose flags are all false.
    /// </summary>
    PosProviderCapabilities Capabilities => PosProviderCapabilities.Unknown;
}
