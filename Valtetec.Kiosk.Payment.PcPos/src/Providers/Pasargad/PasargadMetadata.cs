/*
 * Supplies the fixed settings the shared payment contract asks of the Pasargad provider: success
 * and cancel response codes, print size, timers and a capability set. Each getter-only property is
 * built once per metadata instance, from a private nested class or an object initializer, and then
 * only read.
 */
using System.Collections.Generic;
using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Pasargad;

public sealed class PasargadMetadata : IPosSharedMetadata
{
    public IImportantResponses ResponseCodes { get; } = new PasargadImportantResponses();

    public IPrintMeasurments PrintMeasurment { get; } = new PasargadPrintMeasurments();

    public IPOSTimers Timers { get; } = new PasargadTimers();

    /// <summary>
    /// Allows one-step payment, both two-step modes, inquiry and reverse, but no back or cancel
    /// before card swipe and no customized print or barcode. Each transaction needs a fresh
    /// connection, both ready delays are 25 seconds whatever the outcome, and MaxAccountItems is
    /// left null.
    /// </summary>
    public PosProviderCapabilities Capabilities { get; } = new()
    {
        SupportsBackButtonBeforeCardSwipe = false,
        SupportsCancelBeforeCardSwipe = false,
        SupportsCustomizedPrint = false,
        SupportsCustomBarcodeOnPrint = false,
        SupportsOneStepPayment = true,
        SupportsTwoStepExplicitConfirm = true,
        SupportsTwoStepAutoConfirm = true,
        SupportsInquiry = true,
        SupportsReverse = true,
        RequiresFreshConnectionPerTransaction = true,
        RequiresDefaultPrintBlock = false,
        RequiresProtocolCompletionPacket = false,
        ReadyDelayAfterSuccessfulOperationSeconds = 25,
        ReadyDelayAfterFailedOperationSeconds = 25,
        MaxAccountItems = null
    };

    private sealed class PasargadImportantResponses : IImportantResponses
    {
        public int Success => 0;

        /// <summary>
        /// A single code, -1, is listed as a user cancellation, while 0 alone means success.
        /// </summary>
        public IReadOnlyCollection<int> UserCancelledResponseCodes { get; } = [-1];
    }

    private sealed class PasargadPrintMeasurments : IPrintMeasurments
    {
        public int Width => 384;

        public int Height => -1;

        public int BottomMargin => 0;
    }

    private sealed class PasargadTimers : IPOSTimers
    {
        public int SwipeGracePeriodSeconds => 30;

        public int PaymentTimeOutPeriodSeconds => 120;
    }
}
