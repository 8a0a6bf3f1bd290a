/*
 * Prints a receipt for the current payment flow session unless its receipt kind is None. The
 * printer is connected first, then the document is built and the font path resolved, and both are
 * handed to the printer service manager.
 */
using Valtetec.Kiosk.Common.Contracts.Print.Interfaces;
using Valtetec.Kiosk.Common.Payment.MAUI.Services;
using Payment.Services.Flow;

namespace Payment.Services.Printing;

public sealed class PaymentReceiptPrinter : IPaymentReceiptPrinter
{
    private readonly Flow.IPaymentFlowSession _paymentFlowSession;
    private readonly PaymentPrinterInitializer _printerInitializer;
    private readonly PaymentReceiptDocumentFactory _documentFactory;
    private readonly PaymentReceiptFontProvider _fontProvider;
    private readonly IPrinterServiceManager _printerServiceManager;

    public PaymentReceiptPrinter(
        Flow.IPaymentFlowSession paymentFlowSession,
        PaymentPrinterInitializer printerInitializer,
        PaymentReceiptDocumentFactory documentFactory,
        PaymentReceiptFontProvider fontProvider,
        IPrinterServiceManager printerServiceManager)
    {
        _paymentFlowSession = paymentFlowSession;
        _printerInitializer = printerInitializer;
        _documentFactory = documentFactory;
        _fontProvider = fontProvider;
        _printerServiceManager = printerServiceManager;
    }

    public async Task PrintAsync(CancellationToken token)
    {
        // Returning here means no printer connection is attempted when no receipt is wanted.
        if (_paymentFlowSession.ReceiptKind == PaymentReceiptKind.None)
        {
            return;
        }

        // Connecting before the document is built lets a printer failure surface before any
        // document work is done.
        await _printerInitializer.EnsureConnectedAsync(token);

        var document = await _documentFactory.CreateAsync(token);
        // The font lookup takes no token, so cancellation is not observed while the font is
        // extracted.
        var fontPath = await _fontProvider.GetReceiptFontPathAsync();
        // The token is not passed here either, so printing itself cannot be cancelled through it.
        await _printerServiceManager.PrintDocumentAsync(document, fontPath);
    }
}
