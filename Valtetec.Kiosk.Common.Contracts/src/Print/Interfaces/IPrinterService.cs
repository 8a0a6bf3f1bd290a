/*
 * Two printer contracts. IPrinterService drives one device: connect, print a bitmap or text, cut
 * paper and ping. IPrinterServiceManager adds configuration through InitializeAsync,
 * UpdateSettingsAsync and CurrentConfig. The manager has no text call but adds PrintDocumentAsync,
 * which takes a ReceiptDocument and a font file path. Only IPrinterService is IDisposable.
 */
using Valtetec.Kiosk.Common.Contracts.Print.Models;
using Valtetec.Kiosk.Common.Contracts.Print.Models.Document;

namespace Valtetec.Kiosk.Common.Contracts.Print.Interfaces;

public interface IPrinterService : IDisposable
{
    Task<bool> ConnectAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync();
    Task PrintBitmapAsync(byte[] imageBytes, int width, int height);
    Task PrintTextAsync(string text);
    Task CutPaperAsync();
    Task<bool> PingAsync(CancellationToken cancellationToken = default);
}


 
public interface IPrinterServiceManager
{
    PrinterConfigurations CurrentConfig { get; }
    Task InitializeAsync(PrinterConfigurations config);
    Task UpdateSettingsAsync(PrinterConfigurations newConfig);
    Task<bool> ConnectAsync(CancellationToken token = default);
    Task DisconnectAsync();
    Task PrintBitmapAsync(byte[] imageBytes, int width, int height);
    Task CutPaperAsync();
    Task<bool> PingAsync(CancellationToken token = default);


    // Document-based printing
    Task PrintDocumentAsync(ReceiptDocument document, string fontFilePath);
}
