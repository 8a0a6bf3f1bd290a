using System.Collections.Generic;
using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Parsian;

/// <summary>
/// Per-terminal metadata for Parsian; every member is created once per instance and never
/// reassigned, so callers can cache the references.
/// </summary>
public sealed class ParsianSharedMetadata : IPosSharedMetadata
{
    /// <summary>
    /// Success code 0 and the user-cancel list must stay in step with ParsianErrorTranslator, which
    /// maps 0 to None and 17 to UserCancelled.
    /// </summary>
    public IImportantResponses ResponseCodes { get; } = new ParsianImportantResponses();

    /// <summary>
    /// Width matches the Mellat provider; Height -1 means no fixed print height is sent.
    /// </summary>
    public IPrintMeasurments PrintMeasurment { get; } = new ParsianPrintMeasurements();

    public IPOSTimers Timers { get; } = new ParsianTimers();

    public PosProviderCapabilities Capabilities { get; } = new PosProviderCapabilities
    {
        SupportsBackButtonBeforeCardSwipe = false,
        SupportsCancelBeforeCardSwipe = false,
        SupportsCustomizedPrint = true,

        // The Parsian DLL receives POSRequest.Barcode, but the confirmed packet tags do not
        // expose a dedicated barcode print field. Do not advertise custom barcode printing until
        // Parsian provides a vendor-confirmed bar_code tag or print-data token.
        SupportsCustomBarcodeOnPrint = false,

        SupportsOneStepPayment = true,
        SupportsTwoStepExplicitConfirm = false,
        SupportsTwoStepAutoConfirm = false,
        SupportsInquiry = true,
        SupportsReverse = true,

        // Observed Parsian TCP behavior requires one POS connection per transaction stage.
        // Do not keep the port open across Payment, Setup, Inquiry, or Dispose.
        RequiresFreshConnectionPerTransaction = true,

        // Parsian print data is returned in the TCP response. Do not enable the default
        // length-prefixed print block unless the host app prepends a vendor-confirmed request
        // block.
        RequiresDefaultPrintBlock = false,
        RequiresProtocolCompletionPacket = false,
        ReadyDelayAfterSuccessfulOperationSeconds = 5,
        ReadyDelayAfterFailedOperationSeconds = 5,

        // Parsian multi-account supports up to 10 A/I tag pairs. H-Upgrade advertises up to 20,
        // but Valtetec is pinning this provider to the observed documented maximum.
        MaxAccountItems = 10
    };

    /// <summary>
    /// Response code 17 is the only cancel code listed here, so IsUserCancelled and this list agree
    /// only while the translator maps 17 alone to UserCancelled.
    /// </summary>
    private sealed class ParsianImportantResponses : IImportantResponses
    {
        public int Success => 0;

        // Parsian uses 17 for "Cancelled By User" in the H-Upgrade/DLL evidence.
        public IReadOnlyCollection<int> UserCancelledResponseCodes { get; } = [17];
    }

    private sealed class ParsianPrintMeasurements : IPrintMeasurments
    {
        /// <summary>
        /// Print width in dots; both Parsian and Mellat use 384.
        /// </summary>
        public int Width => 384;

        // Parsian returns print data in the TCP response. A fixed LCP print command is intentionally
        // not enabled until a vendor-confirmed Parsian print command is added as a protocol packet.
        public int Height => -1;

        /// <summary>
        /// No extra margin is added below printed data.
        /// </summary>
        public int BottomMargin => 0;
    }

    private sealed class ParsianTimers : IPOSTimers
    {
        // Parsian v1.6.8 uses up to a 60-second pre-timeout period for SessionReq and 65 seconds
        // for transaction packets.
        public int SwipeGracePeriodSeconds => 30;

        /// <summary>
        /// Must match the 65-second limit quoted above; the swipe grace of 30 seconds is shorter
        /// than both vendor periods.
        /// </summary>
        public int PaymentTimeOutPeriodSeconds => 65;
    }
}
