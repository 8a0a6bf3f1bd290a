/*
 * Contract for a printer transport: connect, send raw bytes, disconnect, then dispose.
 */
namespace Valtetec.Kiosk.Print.Interfaces;

public interface IPrinterConnection : IDisposable
{
    Task<bool> ConnectAsync(CancellationToken cancellationToken = default);
    Task DisconnectAsync();
    Task WriteAsync(byte[] data, CancellationToken cancellationToken = default);
}
