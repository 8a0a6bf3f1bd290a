/*
 * Keeps the POS service manager in step with the current POS configuration. The first call
 * initializes it, and later calls push new settings only when the freshly read configuration
 * differs from the manager's current one. A semaphore lets only one call run at a time, so
 * concurrent payments cannot initialize twice or interleave updates.
 */
using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Common.Payment.MAUI.Services;

namespace Payment.Services.Pos;

public sealed  class PaymentPosInitializer : IPaymentPosInitializer
{
    private readonly IPaymentPosConfigurationProvider _configurationProvider;
    private readonly IPosServiceManager _posServiceManager;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private bool _initialized;

    public PaymentPosInitializer(
        IPaymentPosConfigurationProvider configurationProvider,
        IPosServiceManager posServiceManager)
    {
        _configurationProvider = configurationProvider;
        _posServiceManager = posServiceManager;
    }

    public async Task EnsureInitializedAsync()
    {
        await _lock.WaitAsync();
        try
        {
            // The configuration is read on every call, so changed settings are picked up at the
            // next payment. If the provider throws, the finally block still releases the
            // semaphore.
            var config = _configurationProvider.GetConfiguration();

            if (!_initialized)
            {
                await _posServiceManager.InitializeAsync(config);
                // Set only after InitializeAsync completes, so a failed initialization is retried
                // on the next call.
                _initialized = true;
                return;
            }

            if (!IsSameConfiguration(_posServiceManager.CurrentConfig, config))
                await _posServiceManager.UpdateSettingsAsync(config);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Compares field by field, with the IP compared case-insensitively; a change to a field not
    /// compared here does not trigger UpdateSettingsAsync. Example: ReadTimeoutSeconds alone going
    /// from null to 30 makes this false and sends an update.
    /// </summary>
    private static bool IsSameConfiguration(POSConfigurations current, POSConfigurations next)
        => string.Equals(current.IP, next.IP, StringComparison.OrdinalIgnoreCase) &&
           current.Port == next.Port &&
           current.POSProviderType == next.POSProviderType &&
           current.IsCancellableByKiosk == next.IsCancellableByKiosk &&
           current.HasSwipeGracePeriod == next.HasSwipeGracePeriod &&
           current.ShouldVerifyPayment == next.ShouldVerifyPayment &&
           current.SupportsMultiAccount == next.SupportsMultiAccount &&
           current.POSPurchaseMode == next.POSPurchaseMode &&
           current.MultiAccountType == next.MultiAccountType &&
           current.DynamicApportionType == next.DynamicApportionType &&
           current.SupportsBarcode == next.SupportsBarcode &&
           current.SupportsCustomizedPrint == next.SupportsCustomizedPrint &&
           current.ConnectTimeoutSeconds == next.ConnectTimeoutSeconds &&
           current.ReadTimeoutSeconds == next.ReadTimeoutSeconds &&
           current.WriteTimeoutSeconds == next.WriteTimeoutSeconds &&
           current.ReceiveBufferSize == next.ReceiveBufferSize &&
           current.MaxResponseBytes == next.MaxResponseBytes &&
           current.TcpNoDelay == next.TcpNoDelay &&
           current.CaptureMode == next.CaptureMode &&
           current.IdentifierMode == next.IdentifierMode &&
           current.AccountRoutingMode == next.AccountRoutingMode &&
           current.ConfirmationTimeoutSeconds == next.ConfirmationTimeoutSeconds &&
           current.AutoConfirmAfterTimeout == next.AutoConfirmAfterTimeout &&
           current.MaxAccountItems == next.MaxAccountItems;
}
