using System.Globalization;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Common.Contracts.Enums;
using Valtetec.Kiosk.Common.Contracts.Print.Enums;
using Valtetec.Kiosk.Common.Contracts.Print.Models.Document;
using Payment.Services.Flow;

namespace Payment.Services.Printing;

/// <summary>
/// Builds the customer receipt from the flow session: the integration's printable data, the amount
/// paid, the terminal's references, the cashier note when one is needed, and the Persian date.
/// </summary>
public sealed class PaymentReceiptDocumentFactory
{
    private readonly IPaymentFlowSession _paymentFlowSession;
    private readonly IPaymentPrinterConfigurationProvider _printerConfigurationProvider;
    private readonly IOptionService _optionService;

    public PaymentReceiptDocumentFactory(
        IPaymentFlowSession paymentFlowSession,
        IPaymentPrinterConfigurationProvider printerConfigurationProvider,
        IOptionService optionService)
    {
        _paymentFlowSession = paymentFlowSession;
        _printerConfigurationProvider = printerConfigurationProvider;
        _optionService = optionService;
    }

    public Task<ReceiptDocument> CreateAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();

        // The session is read once, up front, because the success page's reset may clear it while
        // the receipt is still being printed.
        var printableData = _paymentFlowSession.PrintableData;
        var order = _paymentFlowSession.CurrentOrder;
        var amount = _paymentFlowSession.PayableAmount ?? order?.PayableAmount ?? 0;
        var posResponse = _paymentFlowSession.PosResponse;
        var receiptKind = _paymentFlowSession.ReceiptKind;
        var cashierReason = _paymentFlowSession.CashierReason;
        var priceUnit = _optionService.Settings.ManagerSettings.PriceUnit == PriceUnitType.TOMAN ? "تومان" : "ریال";

        // The renderer draws at the document width; the printer rescales to its own paper width.
        var document = new ReceiptDocument { PaperWidth = _printerConfigurationProvider.GetConfiguration().PaperWidth };
        var elements = document.Elements;

        elements.Add(new TextElement { Text = string.IsNullOrWhiteSpace(printableData?.Title) ? "رسید پرداخت" : printableData.Title, FontSize = 32, IsBold = true });
        elements.Add(new LineElement());
        foreach (var field in printableData?.HeaderFields ?? [])
            elements.Add(new TextElement { Text = $"{field.Key}: {field.Value}", Alignment = ReceiptAlignment.Right });

        if (printableData?.Table is { } table)
            elements.Add(new TableElement { Headers = table.Headers, Rows = table.Rows });

        elements.Add(new LineElement());
        elements.Add(new TextElement { Text = $"مبلغ پرداخت شده: {amount:N0} {priceUnit}", FontSize = 28, IsBold = true });
        AddField(elements, "شماره مرجع", posResponse?.RefNumberOrRRN);
        AddField(elements, "شماره پیگیری", posResponse?.ResNumberOrTraceNumber);
        AddField(elements, "شماره پایانه", posResponse?.TerminalID);
        AddField(elements, "شماره کارت", posResponse?.CardNumber);

        if (receiptKind == PaymentReceiptKind.CashierRequired && !string.IsNullOrWhiteSpace(cashierReason))
        {
            elements.Add(new LineElement { IsDashed = true });
            elements.Add(new TextElement { Text = cashierReason, IsBold = true });
        }

        if ((printableData?.FooterFields.Count ?? 0) > 0)
            elements.Add(new LineElement { IsDashed = true });
        foreach (var field in printableData?.FooterFields ?? [])
            elements.Add(new TextElement { Text = $"{field.Key}: {field.Value}", Alignment = ReceiptAlignment.Right });

        // There is no barcode element, so the code is printed as text.
        if (!string.IsNullOrWhiteSpace(printableData?.BarcodeToPrint))
            elements.Add(new TextElement { Text = printableData.BarcodeToPrint });

        elements.Add(new TextElement { Text = ToPersianDateTime(DateTime.Now), FontSize = 20 });
        elements.Add(new SpacerElement { Height = 40 });

        return Task.FromResult(document);
    }

    /// <summary>
    /// A value the terminal did not send leaves its line out.
    /// </summary>
    private static void AddField(List<ReceiptElement> elements, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            elements.Add(new TextElement { Text = $"{label}: {value}", Alignment = ReceiptAlignment.Right });
    }

    /// <summary>
    /// For example 1403/01/05 14:30.
    /// </summary>
    private static string ToPersianDateTime(DateTime value)
    {
        var calendar = new PersianCalendar();
        return $"{calendar.GetYear(value):0000}/{calendar.GetMonth(value):00}/{calendar.GetDayOfMonth(value):00} {value:HH:mm}";
    }
}
