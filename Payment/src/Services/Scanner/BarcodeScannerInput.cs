/*
 * Collects characters into a buffer while Mode is Capture. On Enter, or a CR or LF character, it
 * raises BarcodeScanned with the trimmed text on a thread-pool task. In Suppress mode input is
 * swallowed without being buffered, and in any other mode it is passed on by returning false.
 * After each scan, Mode switches to Suppress and stays there until a caller sets it again.
 */
using System.Text;
using Payment;
using Windows.System;

namespace Payment.Services.Scanner;

public sealed class BarcodeScannerInput : IBarcodeScannerInput
{
    /// <summary>
    /// A gap longer than this between characters clears the buffer. For example, "12", then a 400
    /// ms pause, then "34" yields "34".
    /// </summary>
    private static readonly TimeSpan ScanTimeout = TimeSpan.FromMilliseconds(300);

    private readonly StringBuilder _buffer = new();
    private DateTimeOffset _lastKeyTime;
    private bool _isCompletingScan;

    public event EventHandler<string>? BarcodeScanned;

    public BarcodeScannerInputMode Mode { get; set; }

    private bool ShouldConsume =>
        Mode is BarcodeScannerInputMode.Capture or BarcodeScannerInputMode.Suppress;

    private bool ShouldCapture =>
        Mode == BarcodeScannerInputMode.Capture;

    public bool TryHandleCharacter(uint character)
    {
        if (!ShouldConsume)
        {
            return false;
        }

        if (!ShouldCapture)
        {
            return true;
        }

        if (character is 10 or 13)
        {
            CompleteScan();
            return true;
        }

        if (character is 0 or '\t')
        {
            return true;
        }

        AddCharacter((char)character);
        return true;
    }

    public bool TryHandleVirtualKey(VirtualKey key)
    {
        if (!ShouldConsume)
        {
            return false;
        }

        if (!ShouldCapture)
        {
            return true;
        }

        if (key == VirtualKey.Enter)
        {
            CompleteScan();
            return true;
        }

        // In Capture mode only Enter is consumed here. Every other virtual key returns false.
        return false;
    }

    private void AddCharacter(char character)
    {
        var now = DateTimeOffset.UtcNow;

        if (now - _lastKeyTime > ScanTimeout)
        {
            _buffer.Clear();
        }

        _lastKeyTime = now;
        _buffer.Append(character);
    }

    private void CompleteScan()
    {
        // While a handler is still running, a new completion returns at once and leaves the buffer
        // as it is.
        if (_isCompletingScan)
        {
            return;
        }

        var barcode = _buffer
            .ToString()
            .Trim('\0', '\r', '\n', '\t', ' ');

        _buffer.Clear();

        if (string.IsNullOrWhiteSpace(barcode))
        {
            return;
        }

        _isCompletingScan = true;
        Mode = BarcodeScannerInputMode.Suppress;

        // Subscribers run on the thread pool, not on the caller's thread. The flag is cleared in
        // finally, even when a handler throws. That exception stays inside the discarded task.
        _ = Task.Run(() =>
        {
            try
            {
                BarcodeScanned?.Invoke(this, barcode);
            }
            finally
            {
                _isCompletingScan = false;
            }
        });
    }
}
