/*
 * Gives each Pasargad transaction a three-digit identifier as a string, and pairs every request
 * with a response whose number is one higher. Payment, charge, balance, reversal, bill and
 * insurance operations sit in the 2xx range, inquiries and reports in 1xx, and a lone cancel
 * request at 400.
 */
namespace Valtetec.Kiosk.Payment.PcPos.Providers.Pasargad.Messages;

/// <summary>
/// The documented transaction type identifiers for the TCP/IP variant.
/// </summary>
public static class PasargadTransactionTypes
{
    /// <summary>
    /// The values are strings, so matching a received type is a text comparison: "200" differs from
    /// "0200" or the number 200.
    /// </summary>
    public const string PurchaseRequest = "200";
    public const string PurchaseResponse = "201";
    public const string IdentifierPurchaseRequest = "202";
    public const string IdentifierPurchaseResponse = "203";
    public const string SplitPurchaseRequest = "204";
    public const string SplitPurchaseResponse = "205";
    public const string CommodityPurchaseRequest = "206";
    public const string CommodityPurchaseResponse = "207";
    public const string ChargeRequest = "210";
    public const string ChargeResponse = "211";
    /// <summary>
    /// The two-stage flow uses three consecutive pairs, 212 through 217.
    /// </summary>
    public const string TwoStagePurchaseRequest = "212";
    public const string TwoStagePurchaseResponse = "213";
    public const string TwoStageConfirmRequest = "214";
    public const string TwoStageConfirmResponse = "215";
    public const string TwoStageCorrectionRequest = "216";
    public const string TwoStageCorrectionResponse = "217";
    public const string BalanceRequest = "220";
    public const string BalanceResponse = "221";
    /// <summary>
    /// Reversal takes 230 and 231; no other operation uses the 23x block here.
    /// </summary>
    public const string ReverseRequest = "230";
    public const string ReverseResponse = "231";
    public const string BillPaymentRequest = "240";
    public const string BillPaymentResponse = "241";
    public const string MerchantBalanceRequest = "250";
    public const string MerchantBalanceResponse = "251";
    public const string InsuranceRequest = "260";
    public const string InsuranceResponse = "261";
    /// <summary>
    /// The 1xx inquiry family is declared after the 2xx block, so source order does not follow
    /// numeric order.
    /// </summary>
    public const string LastTransactionInquiryRequest = "100";
    public const string LastTransactionInquiryResponse = "101";
    public const string LastTenSuccessfulTransactionsRequest = "102";
    public const string LastTenSuccessfulTransactionsResponse = "103";
    public const string InquiryByTraceRequest = "110";
    public const string InquiryByTraceResponse = "111";
    public const string InquiryByRrnRequest = "112";
    public const string InquiryByRrnResponse = "113";
    public const string DateRangeInquiryRequest = "120";
    public const string DateRangeInquiryResponse = "121";
    public const string InquiryByUniqueInvoiceRequest = "130";
    public const string InquiryByUniqueInvoiceResponse = "131";
    public const string InquiryByFactorRequest = "140";
    public const string InquiryByFactorResponse = "141";
    public const string TerminalInquiryRequest = "150";
    public const string TerminalInquiryResponse = "151";
    public const string CardInfoRequest = "160";
    public const string CardInfoResponse = "161";
    public const string SummaryReportRequest = "170";
    public const string SummaryReportResponse = "171";
    /// <summary>
    /// Only this request has no matching response constant in the class, so a 401 reply cannot be
    /// named from here.
    /// </summary>
    public const string CancelPreviousRequest = "400";
}
