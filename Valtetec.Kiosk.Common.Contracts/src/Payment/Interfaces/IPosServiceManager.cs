/*
 * Application-facing payment contract that adds configuration and recovery to the provider calls
 * of IPosService. InitializeAsync takes a POSConfigurations, UpdateSettingsAsync replaces it, and
 * CurrentConfig exposes the active one. It also raises stage-change events and adds cancellation
 * and provider reset, each with a reason code. Every token parameter has a default, so callers may
 * leave it out.
 */
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;

public interface IPosServiceManager
{
    event EventHandler<PosOperationStageChangedEventArgs>? OperationStageChanged;

    POSConfigurations CurrentConfig { get; }

    IPosSharedMetadata Metadata { get; }

    Task InitializeAsync(POSConfigurations config);

    Task UpdateSettingsAsync(POSConfigurations newConfig);

    Task<bool> ConnectAsync(CancellationToken token = default);

    Task DisconnectAsync();

    Task<POSResponse> DoPaymentAsync(POSRequest request, CancellationToken token = default);

    Task<POSResponse> InquiryAsync(InquiryRequest request, CancellationToken token = default);

    Task FinalizePaymentAsync(string referenceNumber, bool isSuccess, CancellationToken token = default);

    Task<bool> CancelCurrentOperationAsync(PaymentCancelReason reason, CancellationToken token = default);

    Task<bool> ResetProviderStateAsync(PosResetReason reason, CancellationToken token = default);

    Task<bool> PingAsync(CancellationToken token = default);
}
