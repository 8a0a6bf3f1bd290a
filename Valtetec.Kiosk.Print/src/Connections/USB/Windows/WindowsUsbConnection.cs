/*
 * Sends raw byte payloads to one named Windows printer through the spooler functions in
 * winspool.Drv. ConnectAsync opens a printer handle and keeps it in a single field. WriteAsync
 * wraps each payload in its own RAW spool job with one page and ends that job before it returns.
 * DisconnectAsync and Dispose close the handle. A one-slot semaphore serializes connect,
 * disconnect and write, and the blocking open and write calls run on the thread pool. A failed
 * write closes the handle, so the caller must call ConnectAsync again before the next write
 * succeeds.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Valtetec.Kiosk.Print.Errors;
using Valtetec.Kiosk.Print.Interfaces;

namespace Valtetec.Kiosk.Print.Connections.USB.Windows;

public sealed class WindowsUsbConnection : IPrinterConnection
{
    /// <summary>
    /// Trimmed once in the constructor, then passed to OpenPrinter and put into every log entry and
    /// exception message.
    /// </summary>
    private readonly string _printerName;
    private readonly ILogger<WindowsUsbConnection> _logger;
    /// <summary>
    /// With a capacity of 1 this acts as an async mutex. It is held for the whole connect,
    /// disconnect or write, including the thread-pool work.
    /// </summary>
    private readonly SemaphoreSlim _connectionLock = new(1, 1);

    /// <summary>
    /// Zero means not connected, and IsConnected tests only this field. A handle the spooler no
    /// longer honours still counts as connected until a write fails and closes it.
    /// </summary>
    private IntPtr _printerHandle = IntPtr.Zero;
    /// <summary>
    /// Set at the start of Dispose, so a second Dispose returns early and public methods throw
    /// ObjectDisposedException.
    /// </summary>
    private bool _disposed;

    public WindowsUsbConnection(
        string printerName,
        ILogger<WindowsUsbConnection> logger)
    {
        // Null, empty and whitespace-only names are rejected before any spooler call; for example
        // "  Receipt1 " is stored as "Receipt1".
        if (string.IsNullOrWhiteSpace(printerName))
        {
            throw new PrinterException(
                PrinterErrorCode.InvalidConfiguration,
                "Windows printer name is required.");
        }

        _printerName = printerName.Trim();
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Returns true if a handle is already open or was just opened, and false if OpenPrinter
    /// reports failure. Cancellation is rethrown, and any other exception is wrapped as
    /// WindowsOpenPrinterFailed.
    /// </summary>
    public async Task<bool> ConnectAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        _logger.LogInformation(
            "Windows RAW printer connect requested. PrinterName={PrinterName}",
            _printerName);

        // Awaited outside the try, so a wait cancelled before the lock is taken never reaches the
        // finally that releases it.
        await _connectionLock.WaitAsync(cancellationToken);

        try
        {
            if (IsConnected())
            {
                _logger.LogInformation(
                    "Windows RAW printer is already connected. PrinterName={PrinterName}",
                    _printerName);

                return true;
            }

            ClosePrinterHandleIfOpen(throwOnFailure: false);

            // The token only keeps the work from starting; once OpenPrinter is running, it runs to
            // completion.
            var openResult = await Task.Run(
                OpenPrinterHandle,
                cancellationToken);

            // An OpenPrinter failure is reported as false with the logged Win32 code, not as an
            // exception.
            if (!openResult.Success)
            {
                _logger.LogWarning(
                    "Windows OpenPrinter failed. PrinterName={PrinterName}, Win32Error={Win32Error}, Win32Message={Win32Message}",
                    _printerName,
                    openResult.ErrorCode,
                    openResult.ErrorMessage);

                return false;
            }

            _printerHandle = openResult.Handle;

            _logger.LogInformation(
                "Windows RAW printer connected. PrinterName={PrinterName}",
                _printerName);

            return true;
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning(
                "Windows RAW printer connect was cancelled. PrinterName={PrinterName}",
                _printerName);

            throw;
        }
        catch (Exception ex)
        {
            ClosePrinterHandleIfOpen(throwOnFailure: false);

            _logger.LogError(
                ex,
                "Windows RAW printer connect failed. PrinterName={PrinterName}",
                _printerName);

            throw new PrinterException(
                PrinterErrorCode.WindowsOpenPrinterFailed,
                $"Failed to open Windows printer '{_printerName}'.",
                ex);
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Takes no token and waits behind any write in progress. When nothing is open it only logs. It
    /// throws if ClosePrinter fails, but the handle field is already zero by then.
    /// </summary>
    public async Task DisconnectAsync()
    {
        ThrowIfDisposed();

        _logger.LogInformation(
            "Windows RAW printer disconnect requested. PrinterName={PrinterName}",
            _printerName);

        await _connectionLock.WaitAsync();

        try
        {
            ClosePrinterHandleIfOpen(throwOnFailure: true);

            _logger.LogInformation(
                "Windows RAW printer disconnected. PrinterName={PrinterName}",
                _printerName);
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    public async Task WriteAsync(
        byte[] data,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        ArgumentNullException.ThrowIfNull(data);

        // An empty payload returns before the lock and the connection check, so no spool job is
        // made and an unconnected instance does not throw.
        if (data.Length == 0)
        {
            return;
        }

        await _connectionLock.WaitAsync(cancellationToken);

        try
        {
            EnsureConnected();

            _logger.LogDebug(
                "Windows RAW printer write requested. PrinterName={PrinterName}, Bytes={ByteCount}",
                _printerName,
                data.Length);

            // The token is used twice: Task.Run uses it only before the delegate starts, and
            // WriteRawDocument checks it between spooler calls.
            await Task.Run(
                () => WriteRawDocument(
                    data,
                    cancellationToken),
                cancellationToken);

            _logger.LogDebug(
                "Windows RAW printer write completed. PrinterName={PrinterName}, Bytes={ByteCount}",
                _printerName,
                data.Length);
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves the handle open, because WriteRawDocument has already ended any
            // job it started.
            _logger.LogWarning(
                "Windows RAW printer write was cancelled. PrinterName={PrinterName}, Bytes={ByteCount}",
                _printerName,
                data.Length);

            throw;
        }
        catch (PrinterException ex)
        {
            // Not-connected, spooler and partial-write errors pass through unchanged after the
            // handle is closed.
            MarkConnectionLost(
                operationName: "Write",
                exception: ex);

            throw;
        }
        catch (Exception ex)
        {
            // Other failures, such as an allocation failure, are wrapped as
            // WindowsWritePrinterFailed with the original as the inner exception.
            MarkConnectionLost(
                operationName: "Write",
                exception: ex);

            _logger.LogError(
                ex,
                "Windows RAW printer write failed. PrinterName={PrinterName}, Bytes={ByteCount}",
                _printerName,
                data.Length);

            throw new PrinterException(
                PrinterErrorCode.WindowsWritePrinterFailed,
                $"Failed to write RAW data to Windows printer '{_printerName}'. Bytes={data.Length}.",
                ex);
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    /// <summary>
    /// Success needs both a true return and a nonzero handle. Otherwise the last Win32 error is
    /// read at once, before another call can overwrite it.
    /// </summary>
    private OpenPrinterResult OpenPrinterHandle()
    {
        if (OpenPrinter(
                printerName: _printerName,
                printerHandle: out var printerHandle,
                printerDefaults: IntPtr.Zero)
            && printerHandle != IntPtr.Zero)
        {
            return OpenPrinterResult.SuccessResult(printerHandle);
        }

        var errorCode = Marshal.GetLastWin32Error();
        var errorMessage = GetWin32Message(errorCode);

        return OpenPrinterResult.FailureResult(
            errorCode,
            errorMessage);
    }

    /// <summary>
    /// Each call makes one spool job: StartDocPrinter, StartPagePrinter, one WritePrinter for the
    /// whole array, then EndPagePrinter and EndDocPrinter in the finally. The two flags make sure
    /// the finally ends only the steps that actually began.
    /// </summary>
    private void WriteRawDocument(
        byte[] data,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Read once, so every spooler call in this job uses the same handle value.
        var printerHandle = _printerHandle;

        if (printerHandle == IntPtr.Zero)
        {
            throw new PrinterException(
                PrinterErrorCode.PrinterNotConnected,
                $"Windows printer '{_printerName}' is not connected. Call ConnectAsync before writing.");
        }

        // Data type RAW asks the spooler to pass the bytes to the printer without driver
        // rendering, and a null output file sends the job to the printer rather than to a file.
        var docInfo = new DOCINFOW
        {
            pDocName = "Valtetec Kiosk Receipt",
            pOutputFile = null,
            pDataType = "RAW"
        };

        var documentStarted = false;
        var pageStarted = false;
        var unmanagedBuffer = IntPtr.Zero;

        try
        {
            var jobId = StartDocPrinter(
                printerHandle,
                level: 1,
                ref docInfo);

            // StartDocPrinter returns the job id, and zero on failure.
            if (jobId <= 0)
            {
                ThrowLastWin32PrinterException(
                    PrinterErrorCode.WindowsStartDocumentFailed,
                    "StartDocPrinter failed.");
            }

            documentStarted = true;

            if (!StartPagePrinter(printerHandle))
            {
                ThrowLastWin32PrinterException(
                    PrinterErrorCode.WindowsStartPageFailed,
                    "StartPagePrinter failed.");
            }

            pageStarted = true;

            cancellationToken.ThrowIfCancellationRequested();

            // WritePrinter takes an unmanaged pointer, so the whole array is copied into a block
            // of the same size; for example, a 512-byte payload gets a 512-byte block.
            unmanagedBuffer = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(
                source: data,
                startIndex: 0,
                destination: unmanagedBuffer,
                length: data.Length);

            if (!WritePrinter(
                    printerHandle,
                    unmanagedBuffer,
                    data.Length,
                    out var bytesWritten))
            {
                ThrowLastWin32PrinterException(
                    PrinterErrorCode.WindowsWritePrinterFailed,
                    "WritePrinter failed.");
            }

            // Bytes left over are not retried. With 512 sent and 300 written this throws
            // PartialWrite, and WriteAsync then closes the handle.
            if (bytesWritten != data.Length)
            {
                throw new PrinterException(
                    PrinterErrorCode.PartialWrite,
                    $"Windows WritePrinter wrote only {bytesWritten} of {data.Length} bytes.");
            }

            // Cancellation here comes after the bytes are already spooled, and the job is still
            // ended in the finally below.
            cancellationToken.ThrowIfCancellationRequested();
        }
        finally
        {
            // The buffer is freed and the page ended before the document. End failures are logged,
            // not thrown, so they never replace an exception already in flight.
            if (unmanagedBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(unmanagedBuffer);
            }

            if (pageStarted && !EndPagePrinter(printerHandle))
            {
                var errorCode = Marshal.GetLastWin32Error();

                _logger.LogError(
                    "EndPagePrinter failed. PrinterName={PrinterName}, Win32Error={Win32Error}, Win32Message={Win32Message}",
                    _printerName,
                    errorCode,
                    GetWin32Message(errorCode));
            }

            if (documentStarted && !EndDocPrinter(printerHandle))
            {
                var errorCode = Marshal.GetLastWin32Error();

                _logger.LogError(
                    "EndDocPrinter failed. PrinterName={PrinterName}, Win32Error={Win32Error}, Win32Message={Win32Message}",
                    _printerName,
                    errorCode,
                    GetWin32Message(errorCode));
            }
        }
    }

    /// <summary>
    /// Closes without throwing, so the caller sees the original write exception and later
    /// IsConnected checks report false.
    /// </summary>
    private void MarkConnectionLost(
        string operationName,
        Exception exception)
    {
        _logger.LogWarning(
            exception,
            "Windows RAW printer connection was marked as lost after operation failure. Operation={Operation}, PrinterName={PrinterName}",
            operationName,
            _printerName);

        ClosePrinterHandleIfOpen(throwOnFailure: false);
    }

    /// <summary>
    /// The field is cleared before ClosePrinter is called, so even when closing fails the instance
    /// counts as disconnected and the next ConnectAsync opens a new handle. Only DisconnectAsync
    /// passes true.
    /// </summary>
    private void ClosePrinterHandleIfOpen(
        bool throwOnFailure)
    {
        if (_printerHandle == IntPtr.Zero)
        {
            return;
        }

        var handleToClose = _printerHandle;
        _printerHandle = IntPtr.Zero;

        if (ClosePrinter(handleToClose))
        {
            return;
        }

        var errorCode = Marshal.GetLastWin32Error();
        var errorMessage = GetWin32Message(errorCode);

        _logger.LogWarning(
            "ClosePrinter failed. PrinterName={PrinterName}, Win32Error={Win32Error}, Win32Message={Win32Message}",
            _printerName,
            errorCode,
            errorMessage);

        if (throwOnFailure)
        {
            throw new PrinterException(
                PrinterErrorCode.WindowsClosePrinterFailed,
                $"Failed to close Windows printer '{_printerName}'. Win32Error={errorCode}, Message={errorMessage}");
        }
    }

    private bool IsConnected()
    {
        return _printerHandle != IntPtr.Zero;
    }

    private void EnsureConnected()
    {
        if (!IsConnected())
        {
            throw new PrinterException(
                PrinterErrorCode.PrinterNotConnected,
                $"Windows printer '{_printerName}' is not connected. Call ConnectAsync before writing.");
        }
    }

    /// <summary>
    /// Reads the last error before anything else, giving a message such as "StartDocPrinter failed.
    /// Win32Error=&lt;code&gt;, Message=&lt;text&gt;". This method always throws.
    /// </summary>
    private static void ThrowLastWin32PrinterException(
        PrinterErrorCode errorCode,
        string operation)
    {
        var win32Error = Marshal.GetLastWin32Error();
        var win32Message = GetWin32Message(win32Error);

        throw new PrinterException(
            errorCode,
            $"{operation} Win32Error={win32Error}, Message={win32Message}");
    }

    /// <summary>
    /// Zero means no error was recorded, which happens for example when OpenPrinter returned true
    /// but gave a zero handle.
    /// </summary>
    private static string GetWin32Message(
        int errorCode)
    {
        if (errorCode == 0)
        {
            return "No Win32 error information was available.";
        }

        return new Win32Exception(errorCode).Message;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(WindowsUsbConnection));
        }
    }

    /// <summary>
    /// Closes any handle without throwing, then disposes the semaphore. It does not take the lock.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        _logger.LogInformation(
            "Windows RAW printer connection dispose requested. PrinterName={PrinterName}",
            _printerName);

        try
        {
            ClosePrinterHandleIfOpen(throwOnFailure: false);

            _logger.LogInformation(
                "Windows RAW printer connection disposed. PrinterName={PrinterName}",
                _printerName);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Windows RAW printer connection dispose failed. PrinterName={PrinterName}",
                _printerName);
        }
        finally
        {
            _connectionLock.Dispose();
        }
    }

    /// <summary>
    /// Sequential Unicode layout with three string pointers, matching the level 1 document info
    /// that StartDocPrinter is called with.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOCINFOW
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pDocName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? pOutputFile;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string pDataType;
    }

    /// <summary>
    /// Each import sets SetLastError, so Marshal.GetLastWin32Error returns the error from that
    /// spooler call.
    /// </summary>
    [DllImport(
        "winspool.Drv",
        EntryPoint = "OpenPrinterW",
        SetLastError = true,
        CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(
        string printerName,
        out IntPtr printerHandle,
        IntPtr printerDefaults);

    [DllImport(
        "winspool.Drv",
        EntryPoint = "ClosePrinter",
        SetLastError = true)]
    private static extern bool ClosePrinter(
        IntPtr printerHandle);

    [DllImport(
        "winspool.Drv",
        EntryPoint = "StartDocPrinterW",
        SetLastError = true,
        CharSet = CharSet.Unicode)]
    private static extern int StartDocPrinter(
        IntPtr printerHandle,
        int level,
        ref DOCINFOW documentInfo);

    [DllImport(
        "winspool.Drv",
        EntryPoint = "EndDocPrinter",
        SetLastError = true)]
    private static extern bool EndDocPrinter(
        IntPtr printerHandle);

    [DllImport(
        "winspool.Drv",
        EntryPoint = "StartPagePrinter",
        SetLastError = true)]
    private static extern bool StartPagePrinter(
        IntPtr printerHandle);

    [DllImport(
        "winspool.Drv",
        EntryPoint = "EndPagePrinter",
        SetLastError = true)]
    private static extern bool EndPagePrinter(
        IntPtr printerHandle);

    [DllImport(
        "winspool.Drv",
        EntryPoint = "WritePrinter",
        SetLastError = true)]
    private static extern bool WritePrinter(
        IntPtr printerHandle,
        IntPtr bytes,
        int byteCount,
        out int bytesWritten);

    /// <summary>
    /// Carries the open outcome back from the thread pool. A success has error code 0 and an empty
    /// message; a failure has a zero handle.
    /// </summary>
    private readonly record struct OpenPrinterResult(
        bool Success,
        IntPtr Handle,
        int ErrorCode,
        string ErrorMessage)
    {
        public static OpenPrinterResult SuccessResult(
            IntPtr handle)
        {
            return new OpenPrinterResult(
                Success: true,
                Handle: handle,
                ErrorCode: 0,
                ErrorMessage: string.Empty);
        }

        public static OpenPrinterResult FailureResult(
            int errorCode,
            string errorMessage)
        {
            return new OpenPrinterResult(
                Success: false,
                Handle: IntPtr.Zero,
                ErrorCode: errorCode,
                ErrorMessage: errorMessage);
        }
    }
}
