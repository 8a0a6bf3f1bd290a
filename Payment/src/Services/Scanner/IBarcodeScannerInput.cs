/*
 * Takes keyboard characters and virtual keys, reporting completed scans through BarcodeScanned
 * under the current Mode.
 */
using Windows.System;

namespace Payment.Services.Scanner;

public interface IBarcodeScannerInput
{
    event EventHandler<string>? BarcodeScanned;

    BarcodeScannerInputMode Mode { get; set; }

    bool TryHandleCharacter(uint character);

    bool TryHandleVirtualKey(VirtualKey key);
}
