/*
 * Keeps one active printer service and runs every printer operation against it under a single
 * lock, so only one operation touches the printer at a time. InitializeAsync and
 * UpdateSettingsAsync validate a configuration, have the factory build a service from it, and swap
 * that service in, then disconnect and dispose the previous one. When connect, ping, print or cut
 * fails, the active service is discarded as untrusted while the stored configuration is kept, and
 * the next operation rebuilds a service through EnsureActivePrinterService. Documents are rendered
 * to an image by the receipt renderer, printed as a bitmap at the configured paper width, and then
 * cut if auto-cut is enabled. Operations that need the printer throw PrinterNotConfigured until a
 * configuration has been stored.
 */
using Microsoft.Extensions.Logging;
using Valtetec.Kiosk.Common.Contracts.Print.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Print.Models;
using Valtetec.Kiosk.Common.Contracts.Print.Models.Document;
using Valtetec.Kiosk.Print.Errors;
using Valtetec.Kiosk.Print.Validation;

namespace Valtetec.Kiosk.Print
{
    public sealed class PrinterServiceManager : IPrinterServiceManager, IDisposable
    {
        /// <summary>
        /// Called by ReplacePrinterServiceAsync and EnsureActivePrinterService; a null result from
        /// Create is turned into a PrinterException with UnsupportedProvider in both places.
        /// </summary>
        private readonly IPrinterStrategyFactory _printerFactory;
        private readonly IReceiptRenderer _receiptRenderer;
        private readonly ILogger<PrinterServiceManager> _logger;

        /// <summary>
        /// Count 1 and maximum 1 make this a mutex that can be held across awaits. Each public
        /// operation waits on it and releases it in its finally block. Dispose does not wait on it;
        /// it disposes it.
        /// </summary>
        private readonly SemaphoreSlim _operationLock = new(1, 1);

        /// <summary>
        /// Null before the first successful initialization and after
        /// MarkActivePrinterServiceUntrustedAsync drops a failed service;
        /// EnsureActivePrinterService fills it again from _currentConfig.
        /// </summary>
        private IPrinterService? _activePrinterService;
        /// <summary>
        /// Assigned only after the factory has returned a service, and kept when the service is
        /// marked untrusted, so a replacement can be built from it. Cleared only by Dispose.
        /// </summary>
        private PrinterConfigurations? _currentConfig;

        /// <summary>
        /// Set once by Dispose. Each public operation checks it first, before argument checks and
        /// before waiting on the lock.
        /// </summary>
        private bool _disposed;

        public PrinterServiceManager(
            IPrinterStrategyFactory printerFactory,
            IReceiptRenderer receiptRenderer,
            ILogger<PrinterServiceManager> logger)
        {
            _printerFactory = printerFactory ?? throw new ArgumentNullException(nameof(printerFactory));
            _receiptRenderer = receiptRenderer ?? throw new ArgumentNullException(nameof(receiptRenderer));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public PrinterConfigurations CurrentConfig
        {
            get
            {
                // Reads the field without taking the lock and throws instead of returning null, so
                // callers get a PrinterNotConfigured error rather than a null reference.
                return _currentConfig
                    ?? throw new PrinterException(
                        PrinterErrorCode.PrinterNotConfigured,
                        "Printer has not been initialized yet.");
            }
        }

        public async Task InitializeAsync(PrinterConfigurations config)
        {
            ThrowIfDisposed();
            // Must come before the log call below, which reads properties of config.
            ArgumentNullException.ThrowIfNull(config);

            _logger.LogInformation(
                "Printer initialization requested. Provider={ProviderType}, Connection={ConnectionType}, PaperWidth={PaperWidth}, AutoCut={HasAutoCut}",
                config.ProviderType,
                config.ConnectionType,
                config.PaperWidth,
                config.HasAutoCut);

            // No cancellation token is passed here, so a caller waits until any running printer
            // operation releases the lock.
            await _operationLock.WaitAsync();

            try
            {
                // Runs inside the lock and before any replacement, so an invalid configuration
                // throws into the catch below and leaves the current service and configuration as
                // they were.
                PrinterConfigurationValidator.ValidateForCreate(config);

                await ReplacePrinterServiceAsync(config);

                _logger.LogInformation(
                    "Printer initialization completed. Provider={ProviderType}, Connection={ConnectionType}, PaperWidth={PaperWidth}",
                    config.ProviderType,
                    config.ConnectionType,
                    config.PaperWidth);
            }
            catch (Exception exception)
            {
                // Unlike the printer operations, a failed initialization does not mark the active
                // service as untrusted; it is only logged and rethrown with its original stack
                // trace.
                _logger.LogError(
                    exception,
                    "Printer initialization failed. Provider={ProviderType}, Connection={ConnectionType}, PaperWidth={PaperWidth}",
                    config.ProviderType,
                    config.ConnectionType,
                    config.PaperWidth);

                throw;
            }
            finally
            {
                _operationLock.Release();
            }
        }

        /// <summary>
        /// Follows the same steps as InitializeAsync: validate, replace, log. It also works when
        /// nothing was initialized before; the old provider and connection are then logged as null.
        /// </summary>
        public async Task UpdateSettingsAsync(PrinterConfigurations newConfig)
        {
            ThrowIfDisposed();
            ArgumentNullException.ThrowIfNull(newConfig);

            // Read before the lock is taken and used only for the log line below, so it may not
            // match the configuration that ends up replaced.
            var oldConfig = _currentConfig;

            _logger.LogInformation(
                "Printer settings update requested. OldProvider={OldProvider}, OldConnection={OldConnection}, NewProvider={NewProvider}, NewConnection={NewConnection}",
                oldConfig?.ProviderType,
                oldConfig?.ConnectionType,
                newConfig.ProviderType,
                newConfig.ConnectionType);

            await _operationLock.WaitAsync();

            try
            {
                PrinterConfigurationValidator.ValidateForCreate(newConfig);

                await ReplacePrinterServiceAsync(newConfig);

                _logger.LogInformation(
                    "Printer settings update completed. Provider={ProviderType}, Connection={ConnectionType}, PaperWidth={PaperWidth}",
                    newConfig.ProviderType,
                    newConfig.ConnectionType,
                    newConfig.PaperWidth);
            }
            catch (Exception exception)
            {
                _logger.LogError(
                    exception,
                    "Printer settings update failed. NewProvider={ProviderType}, NewConnection={ConnectionType}, PaperWidth={PaperWidth}",
                    newConfig.ProviderType,
                    newConfig.ConnectionType,
                    newConfig.PaperWidth);

                throw;
            }
            finally
            {
                _operationLock.Release();
            }
        }

        /// <summary>
        /// The token cancels both the wait on the lock and the service's own connect. A false
        /// result or an exception discards the active service after trying to disconnect it, so the
        /// next call works with a newly created service.
        /// </summary>
        public async Task<bool> ConnectAsync(CancellationToken token = default)
        {
            ThrowIfDisposed();

            _logger.LogInformation(
                "Printer connect requested. Provider={ProviderType}, Connection={ConnectionType}",
                _currentConfig?.ProviderType,
                _currentConfig?.ConnectionType);

            // If cancellation ends this wait, the exception is thrown outside the try block, so
            // the finally does not release a lock that was never taken.
            await _operationLock.WaitAsync(token);

            try
            {
                // Builds a service from the stored configuration if the previous one was
                // discarded. It throws PrinterNotConfigured when there is no configuration, and
                // the catch below then finds no active service to discard.
                var printerService = EnsureActivePrinterService();

                var result = await printerService.ConnectAsync(token);

                if (!result)
                {
                    // A false result is handled like a failure, but the caller gets false instead
                    // of an exception.
                    await MarkActivePrinterServiceUntrustedAsync(
                        reason: "Printer connect returned false.",
                        tryDisconnect: true);

                    _logger.LogWarning(
                        "Printer connect returned false. Provider={ProviderType}, Connection={ConnectionType}",
                        _currentConfig?.ProviderType,
                        _currentConfig?.ConnectionType);

                    return false;
                }

                _logger.LogInformation(
                    "Printer connect completed. Result={Result}, Provider={ProviderType}, Connection={ConnectionType}",
                    result,
                    _currentConfig?.ProviderType,
                    _currentConfig?.ConnectionType);

                return true;
            }
            catch (Exception exception)
            {
                // This also covers cancellation through the token during the service's connect,
                // which discards the service as well.
                await MarkActivePrinterServiceUntrustedAsync(
                    reason: "Printer connect failed.",
                    exception: exception,
                    tryDisconnect: true);

                _logger.LogError(
                    exception,
                    "Printer connect failed. Provider={ProviderType}, Connection={ConnectionType}",
                    _currentConfig?.ProviderType,
                    _currentConfig?.ConnectionType);

                throw;
            }
            finally
            {
                _operationLock.Release();
            }
        }

        /// <summary>
        /// Uses the field directly instead of EnsureActivePrinterService, so it never creates a
        /// service. With nothing active, even before initialization, it only logs and returns.
        /// </summary>
        public async Task DisconnectAsync()
        {
            ThrowIfDisposed();

            _logger.LogInformation(
                "Printer disconnect requested. Provider={ProviderType}, Connection={ConnectionType}",
                _currentConfig?.ProviderType,
                _currentConfig?.ConnectionType);

            await _operationLock.WaitAsync();

            try
            {
                if (_activePrinterService is null)
                {
                    _logger.LogInformation(
                        "Printer disconnect skipped because no active printer service exists.");

                    return;
                }

                await _activePrinterService.DisconnectAsync();

                _logger.LogInformation(
                    "Printer disconnect completed. Provider={ProviderType}, Connection={ConnectionType}",
                    _currentConfig?.ProviderType,
                    _currentConfig?.ConnectionType);
            }
            catch (Exception exception)
            {
                // tryDisconnect is false because the disconnect has just failed; the service is
                // still dropped and disposed.
                await MarkActivePrinterServiceUntrustedAsync(
                    reason: "Printer disconnect failed.",
                    exception: exception,
                    tryDisconnect: false);

                _logger.LogError(
                    exception,
                    "Printer disconnect failed. Provider={ProviderType}, Connection={ConnectionType}",
                    _currentConfig?.ProviderType,
                    _currentConfig?.ConnectionType);

                throw;
            }
            finally
            {
                _operationLock.Release();
            }
        }

        /// <summary>
        /// Checks the data and width before taking the lock. Height is passed through without a
        /// check; PrintDocumentAsync itself passes 0.
        /// </summary>
        public async Task PrintBitmapAsync(
            byte[] imageBytes,
            int width,
            int height)
        {
            ThrowIfDisposed();
            ArgumentNullException.ThrowIfNull(imageBytes);

            if (imageBytes.Length == 0)
            {
                throw new PrinterException(
                    PrinterErrorCode.InvalidImageData,
                    "Cannot print bitmap because image data is empty.");
            }

            if (width <= 0)
            {
                throw new PrinterException(
                    PrinterErrorCode.InvalidConfiguration,
                    $"Cannot print bitmap because width '{width}' is invalid.");
            }

            _logger.LogInformation(
                "Bitmap print requested. ImageBytes={ImageBytes}, Width={Width}, Height={Height}, Provider={ProviderType}, Connection={ConnectionType}",
                imageBytes.Length,
                width,
                height,
                _currentConfig?.ProviderType,
                _currentConfig?.ConnectionType);

            await _operationLock.WaitAsync();

            try
            {
                var printerService = EnsureActivePrinterService();

                await printerService.PrintBitmapAsync(imageBytes, width, height);

                _logger.LogInformation(
                    "Bitmap print completed. ImageBytes={ImageBytes}, Width={Width}, Height={Height}",
                    imageBytes.Length,
                    width,
                    height);
            }
            catch (Exception exception)
            {
                // Any failure inside the lock discards the active service, including
                // PrinterNotConfigured thrown by EnsureActivePrinterService.
                await MarkActivePrinterServiceUntrustedAsync(
                    reason: "Bitmap print failed.",
                    exception: exception,
                    tryDisconnect: true);

                _logger.LogError(
                    exception,
                    "Bitmap print failed. ImageBytes={ImageBytes}, Width={Width}, Height={Height}",
                    imageBytes.Length,
                    width,
                    height);

                throw;
            }
            finally
            {
                _operationLock.Release();
            }
        }

        /// <summary>
        /// Steps in order: blank font path rejected before the lock; inside the lock the
        /// configuration is read, the font file checked, the document rendered, the image printed
        /// at paper width, then the paper cut when auto-cut is on. A failure at any step inside the
        /// lock discards the active service, even before anything reached the printer, such as a
        /// missing font or an empty render.
        /// </summary>
        public async Task PrintDocumentAsync(ReceiptDocument document, string fontFilePath)
        {
            ThrowIfDisposed();
            ArgumentNullException.ThrowIfNull(document);

            if (string.IsNullOrWhiteSpace(fontFilePath))
            {
                throw new PrinterException(
                    PrinterErrorCode.FontMissing,
                    "Receipt font file path is required.");
            }

            // A null Elements list counts as 0; the count is used only in log messages.
            var elementCount = document.Elements?.Count ?? 0;

            _logger.LogInformation(
                "Document print requested. Elements={ElementCount}, FontPath={FontPath}, Provider={ProviderType}, Connection={ConnectionType}",
                elementCount,
                fontFilePath,
                _currentConfig?.ProviderType,
                _currentConfig?.ConnectionType);

            await _operationLock.WaitAsync();

            try
            {
                // Read once under the lock. Replacements also take the lock, so this configuration
                // cannot change while the document is printed.
                var config = CurrentConfig;

                if (!File.Exists(fontFilePath))
                {
                    throw new PrinterException(
                        PrinterErrorCode.FontMissing,
                        $"Receipt font file was not found. Path: {fontFilePath}");
                }

                _logger.LogInformation(
                    "Receipt rendering started. Elements={ElementCount}, PaperWidth={PaperWidth}",
                    elementCount,
                    config.PaperWidth);

                // Runs the renderer on a thread-pool thread. The operation lock stays held during
                // rendering, so other printer calls wait until it finishes.
                var imageBytes = await Task.Run(async () =>
                    await _receiptRenderer.RenderToImageAsync(document, fontFilePath));

                if (imageBytes.Length == 0)
                {
                    throw new PrinterException(
                        PrinterErrorCode.RenderFailed,
                        "Receipt renderer returned empty image data.");
                }

                _logger.LogInformation(
                    "Receipt rendering completed. ImageBytes={ImageBytes}, PaperWidth={PaperWidth}",
                    imageBytes.Length,
                    config.PaperWidth);

                var printerService = EnsureActivePrinterService();

                // Uses the configured paper width as the bitmap width and 0 as the height. For
                // example, with PaperWidth 576 the call is PrintBitmapAsync(imageBytes, 576, 0).
                await printerService.PrintBitmapAsync(imageBytes, config.PaperWidth, 0);

                _logger.LogInformation(
                    "Document print completed. Elements={ElementCount}, ImageBytes={ImageBytes}, PaperWidth={PaperWidth}",
                    elementCount,
                    imageBytes.Length,
                    config.PaperWidth);

                // The cut is sent only after the bitmap printed without an exception. If the cut
                // throws, the catch still discards the service, although the receipt has already
                // printed.
                if (config.HasAutoCut)
                {
                    _logger.LogInformation("Auto-cut is enabled. Sending cut command.");

                    await printerService.CutPaperAsync();

                    _logger.LogInformation("Auto-cut completed.");
                }
            }
            catch (Exception exception)
            {
                await MarkActivePrinterServiceUntrustedAsync(
                    reason: "Document print failed.",
                    exception: exception,
                    tryDisconnect: true);

                _logger.LogError(
                    exception,
                    "Document print failed. Elements={ElementCount}, FontPath={FontPath}",
                    elementCount,
                    fontFilePath);

                throw;
            }
            finally
            {
                _operationLock.Release();
            }
        }

        public async Task CutPaperAsync()
        {
            ThrowIfDisposed();

            _logger.LogInformation(
                "Cut paper requested. Provider={ProviderType}, Connection={ConnectionType}",
                _currentConfig?.ProviderType,
                _currentConfig?.ConnectionType);

            await _operationLock.WaitAsync();

            try
            {
                // May build a new service from the stored configuration. The new service is not
                // connected first; this manager never calls ConnectAsync on it.
                var printerService = EnsureActivePrinterService();

                await printerService.CutPaperAsync();

                _logger.LogInformation("Cut paper completed.");
            }
            catch (Exception exception)
            {
                await MarkActivePrinterServiceUntrustedAsync(
                    reason: "Cut paper failed.",
                    exception: exception,
                    tryDisconnect: true);

                _logger.LogError(
                    exception,
                    "Cut paper failed. Provider={ProviderType}, Connection={ConnectionType}",
                    _currentConfig?.ProviderType,
                    _currentConfig?.ConnectionType);

                throw;
            }
            finally
            {
                _operationLock.Release();
            }
        }

        /// <summary>
        /// A false result discards the active service but is returned as false without an
        /// exception. Exceptions, including cancellation through the token, also discard it.
        /// </summary>
        public async Task<bool> PingAsync(CancellationToken token = default)
        {
            ThrowIfDisposed();

            _logger.LogInformation(
                "Printer ping requested. Provider={ProviderType}, Connection={ConnectionType}",
                _currentConfig?.ProviderType,
                _currentConfig?.ConnectionType);

            await _operationLock.WaitAsync(token);

            try
            {
                var printerService = EnsureActivePrinterService();

                var result = await printerService.PingAsync(token);

                if (!result)
                {
                    await MarkActivePrinterServiceUntrustedAsync(
                        reason: "Printer ping returned false.",
                        tryDisconnect: true);
                }

                // Logged at Information level whether the result is true or false.
                _logger.LogInformation(
                    "Printer ping completed. Result={Result}, Provider={ProviderType}, Connection={ConnectionType}",
                    result,
                    _currentConfig?.ProviderType,
                    _currentConfig?.ConnectionType);

                return result;
            }
            catch (Exception exception)
            {
                await MarkActivePrinterServiceUntrustedAsync(
                    reason: "Printer ping failed.",
                    exception: exception,
                    tryDisconnect: true);

                _logger.LogError(
                    exception,
                    "Printer ping failed. Provider={ProviderType}, Connection={ConnectionType}",
                    _currentConfig?.ProviderType,
                    _currentConfig?.ConnectionType);

                throw;
            }
            finally
            {
                _operationLock.Release();
            }
        }

        /// <summary>
        /// Called only while the lock is held. The factory runs first, so a factory exception or
        /// null result leaves both fields unchanged. Both fields are set before the old service is
        /// touched, so a failed disconnect of the old service cannot undo the switch.
        /// </summary>
        private async Task ReplacePrinterServiceAsync(PrinterConfigurations config)
        {
            var newPrinterService = _printerFactory.Create(config)
                ?? throw new PrinterException(
                    PrinterErrorCode.UnsupportedProvider,
                    $"Printer factory returned null for provider '{config.ProviderType}' and connection '{config.ConnectionType}'.");

            var oldPrinterService = _activePrinterService;

            _activePrinterService = newPrinterService;
            _currentConfig = config;

            // On first initialization there is no previous service to release.
            if (oldPrinterService is null)
            {
                return;
            }

            try
            {
                _logger.LogInformation(
                    "Disconnecting previous printer service.");

                await oldPrinterService.DisconnectAsync();

                _logger.LogInformation(
                    "Previous printer service disconnected.");
            }
            catch (Exception exception)
            {
                // A failed disconnect of the old service is only logged so the replacement still
                // counts as successful, and the finally below disposes the old service either way.
                _logger.LogWarning(
                    exception,
                    "Previous printer service disconnect failed during replacement.");
            }
            finally
            {
                oldPrinterService.Dispose();

                _logger.LogInformation(
                    "Previous printer service disposed.");
            }
        }

        /// <summary>
        /// Called only while the lock is held. It returns the existing service, or builds one from
        /// _currentConfig after a discard. It throws PrinterNotConfigured if no configuration was
        /// ever stored.
        /// </summary>
        private IPrinterService EnsureActivePrinterService()
        {
            if (_activePrinterService is not null)
            {
                return _activePrinterService;
            }

            var currentConfig = _currentConfig ?? throw new PrinterException(
                PrinterErrorCode.PrinterNotConfigured,
                "Printer service has not been initialized. Call InitializeAsync before using the printer.");

            _logger.LogInformation(
                "Recreating active printer service from current configuration. Provider={ProviderType}, Connection={ConnectionType}",
                currentConfig.ProviderType,
                currentConfig.ConnectionType);

            _activePrinterService = _printerFactory.Create(currentConfig)
                ?? throw new PrinterException(
                    PrinterErrorCode.UnsupportedProvider,
                    $"Printer factory returned null for provider '{currentConfig.ProviderType}' and connection '{currentConfig.ConnectionType}'.");

            return _activePrinterService;
        }

        /// <summary>
        /// Clears the active service first, then optionally disconnects it and always tries to
        /// dispose it. Errors from both are logged and swallowed, so the caller's catch block
        /// rethrows its own original exception. It does nothing when no service is active and keeps
        /// _currentConfig so EnsureActivePrinterService can rebuild.
        /// </summary>
        private async Task MarkActivePrinterServiceUntrustedAsync(
            string reason,
            Exception? exception = null,
            bool tryDisconnect = true)
        {
            var failedPrinterService = _activePrinterService;

            if (failedPrinterService is null)
            {
                return;
            }

            // Cleared before the disconnect and dispose calls, so the failed service is not reused
            // even if those calls throw.
            _activePrinterService = null;

            _logger.LogWarning(
                exception,
                "Active printer service marked as untrusted. Reason={Reason}, Provider={ProviderType}, Connection={ConnectionType}",
                reason,
                _currentConfig?.ProviderType,
                _currentConfig?.ConnectionType);

            if (tryDisconnect)
            {
                try
                {
                    await failedPrinterService.DisconnectAsync();

                    _logger.LogInformation(
                        "Untrusted printer service disconnected. Reason={Reason}",
                        reason);
                }
                catch (Exception disconnectException)
                {
                    _logger.LogWarning(
                        disconnectException,
                        "Disconnecting untrusted printer service failed. Reason={Reason}",
                        reason);
                }
            }

            try
            {
                failedPrinterService.Dispose();

                _logger.LogInformation(
                    "Untrusted printer service disposed. Reason={Reason}",
                    reason);
            }
            catch (Exception disposeException)
            {
                _logger.LogWarning(
                    disposeException,
                    "Disposing untrusted printer service failed. Reason={Reason}",
                    reason);
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(PrinterServiceManager));
            }
        }

        /// <summary>
        /// Safe to call more than once: the flag is set first, so later calls return at once and
        /// public operations then throw ObjectDisposedException. It disposes the active service
        /// without disconnecting it and without waiting on the lock.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            _logger.LogInformation(
                "PrinterServiceManager dispose requested. Provider={ProviderType}, Connection={ConnectionType}",
                _currentConfig?.ProviderType,
                _currentConfig?.ConnectionType);

            try
            {
                _activePrinterService?.Dispose();

                _logger.LogInformation("PrinterServiceManager disposed.");
            }
            catch (Exception exception)
            {
                _logger.LogWarning(
                    exception,
                    "PrinterServiceManager dispose failed while disposing active printer service.");
            }
            finally
            {
                // Runs even when disposing the service threw, so the references are cleared and
                // the semaphore is disposed in every case.
                _activePrinterService = null;
                _currentConfig = null;
                _operationLock.Dispose();

                GC.SuppressFinalize(this);
            }
        }
    }
}
