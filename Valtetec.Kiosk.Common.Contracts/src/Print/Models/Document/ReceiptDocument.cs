/*
 * Holds a receipt as an ordered list of elements and a paper width.
 */
namespace Valtetec.Kiosk.Common.Contracts.Print.Models.Document;

public class ReceiptDocument
{

    public int PaperWidth { get; set; } = 512;


    public List<ReceiptElement> Elements { get; set; } = [];
}
