/*
 * Contract for one payment provider: connect, take a payment, look it up, finalize it by reference
 * number, and ping. It is IDisposable, so whoever holds an instance must dispose it.
 */
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;

public interface IPosService : IDisposable
{
    IPosSharedMetadata Metadata { get; }

    Task<bool> ConnectAsync(CancellationToken cancellationToken);

    Task DisconnectAsync();

    Task<POSResponse> DoPaymentAsync(POSRequest request, CancellationToken cancellationToken);

    Task<POSResponse> InquiryAsync(InquiryRequest request, CancellationToken cancellationToken);

    Task FinalizePaymentAsync(string referenceNumber, bool isSuccess, CancellationToken cancellationToken);

    Task<bool> PingAsync(CancellationToken cancellationToken);
}
