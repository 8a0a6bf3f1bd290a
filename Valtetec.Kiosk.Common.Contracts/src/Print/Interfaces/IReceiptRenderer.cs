/*
 * Turns a ReceiptDocument into image bytes, drawing its text with the given font file.
 */
using Valtetec.Kiosk.Common.Contracts.Print.Models.Document;

namespace Valtetec.Kiosk.Common.Contracts.Print.Interfaces;

public interface IReceiptRenderer
{
    Task<byte[]> RenderToImageAsync(ReceiptDocument document, string fontFilePath);
}
