/*
 * Runs printer setup one caller at a time behind a single-slot semaphore. The configuration is
 * fetched on every call. The first call initializes the printer manager. Later calls push new
 * settings only when they differ from the manager's current config. A connect is then attempted,
 * and a failed connect throws.
 */
using Valtetec.Kiosk.Common.Contracts.Print.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Print.Models;

namespace Payment.Services.Printing;

public sealed class PaymentPrinterInitializer
{
    private readonly IPaymentPrinterConfigurationProvider _configurationProvider;
    private readonly IPrinterServiceManager _printerServiceManager;
    /// <summary>
    /// If WaitAsync is cancelled, it throws before the try block, so Release is never called for a
    /// slot that was never taken.
    /// </summary>
    private readonly SemaphoreSlim _lock;
    private bool _initialized;
    private bool _connected;

    public PaymentPrinterInitializer(
        IPaymentPrinterConfigurationProvider configurationProvider,
        IPrinterServiceManager printerServiceManager)
    {
        _configurationProvider = configurationProvider;
        _printerServiceManager = printerServiceManager;
        _lock = new SemaphoreSlim(1, 1);
    }

    public async Task EnsureConnectedAsync(CancellationToken token)
    {
        await _lock.WaitAsync(token);
        try
        {
            // If the provider throws here, for example because the printer is disabled, the
            // finally block still releases the lock. _initialized stays false, so the next call
            // tries initialization again.
            var configurations = _configurationProvider.GetConfiguration();

            if (!_initialized)
            {
                await _printerServiceManager.InitializeAsync(configurations);
                _initialized = true;
                _connected = false;
            }
            else if (!IsSameConfiguration(_printerServiceManager.CurrentConfig, configurations))
            {
                await _printerServiceManager.UpdateSettingsAsync(configurations);
                _connected = false;
            }

            // Connect is asked every time: it returns at once while the printer is connected, and a
            // failed print drops the printer's driver, which only a new connect brings back.
            _connected = await _printerServiceManager.ConnectAsync(token);

            if (!_connected)
            {
                throw new InvalidOperationException("Printer connection failed.");
            }
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Printer name and IP address compare without regard to case. So "POS-80-Series" and
    /// "pos-80-series" count as the same configuration, and no update is sent.
    /// </summary>
    private static bool IsSameConfiguration(
        PrinterConfigurations current,
        PrinterConfigurations next)
    {
        return current.ProviderType == next.ProviderType
            && current.ConnectionType == next.ConnectionType
            && string.Equals(
                current.IPAddress,
                next.IPAddress,
                StringComparison.OrdinalIgnoreCase)
            && current.Port == next.Port
            && string.Equals(
                current.PrinterName,
                next.PrinterName,
                StringComparison.OrdinalIgnoreCase)
            && current.PaperWidth == next.PaperWidth
            && current.HasAutoCut == next.HasAutoCut;
    }
}
