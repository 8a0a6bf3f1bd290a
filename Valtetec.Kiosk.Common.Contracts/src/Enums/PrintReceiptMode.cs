namespace Valtetec.Kiosk.Common.Contracts.Enums;

public enum PrintReceiptMode
{
    /// <summary>
    /// Default mode that shows as much info as possible, including cost breakdown, transaction information and more
    /// </summary>
    DetailedPrint,
    /// <summary>
    /// Shows brief information such as payment store (not in use) and total price / custom text
    /// </summary>
    BriefPrint,
    PromptWithPrintOption,
}
