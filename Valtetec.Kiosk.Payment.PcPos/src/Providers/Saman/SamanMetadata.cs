using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Saman;

public sealed class SamanMetadata : IPosSharedMetadata
{
    /// <summary>
    /// Code 98 is treated as the user cancelling at the terminal. The same list is repeated in
    /// SamanImportantResponses and must stay in sync with it.
    /// </summary>
    public IReadOnlyCollection<int> UserCancelledResponseCodes { get; } =
    [
        98
    ];

    public IImportantResponses ResponseCodes { get; } =
        new SamanImportantResponses();

    public IPrintMeasurments PrintMeasurment { get; } =
        new SamanPrintMeasurments();

    public IPOSTimers Timers { get; } =
        new SamanTimers();

    public PosProviderCapabilities Capabilities { get; } = new()
    {
        SupportsBackButtonBeforeCardSwipe = true,
        SupportsCancelBeforeCardSwipe = true,

        SupportsCustomizedPrint = true,
        SupportsCustomBarcodeOnPrint = false,

        SupportsOneStepPayment = true,
        SupportsTwoStepExplicitConfirm = true,
        SupportsTwoStepAutoConfirm = true,

        SupportsInquiry = true,
        SupportsReverse = true,

        RequiresFreshConnectionPerTransaction = true,
        RequiresDefaultPrintBlock = true,
        RequiresProtocolCompletionPacket = true,

        ReadyDelayAfterSuccessfulOperationSeconds = 30,
        ReadyDelayAfterFailedOperationSeconds = 25,

        MaxAccountItems = 10
    };

    private sealed class SamanImportantResponses : IImportantResponses
    {
        public int Success => 0;

        public IReadOnlyCollection<int> UserCancelledResponseCodes { get; } =
        [
            98
        ];
    }

    private sealed class SamanPrintMeasurments : IPrintMeasurments
    {
        /// <summary>
        /// Standard 58mm thermal printer width in pixels.
        /// </summary>
        public int Width => 384;

        /// <summary>
        /// -1 means: do not limit/control height.
        /// Render exact content height.
        /// </summary>
        public int Height => -1;

        /// <summary>
        /// No extra bottom margin relevant for Saman.
        /// </summary>
        public int BottomMargin => 0;
    }

    private sealed class SamanTimers : IPOSTimers
    {
        public int SwipeGracePeriodSeconds => 30;
        public int PaymentTimeOutPeriodSeconds => 120;
    }
}
