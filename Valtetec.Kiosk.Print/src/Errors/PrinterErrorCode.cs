/*
 * Numeric error codes carried by PrinterException, grouped by hundreds: configuration 1xx,
 * connection 2xx, write 3xx, render and document 4xx, TCP 5xx, USB 6xx, Windows driver 7xx,
 * SmartPos 8xx.
 */
namespace Valtetec.Kiosk.Print.Errors;

public enum PrinterErrorCode
{
    /// <summary>
    /// Zero is the default for an unset value.
    /// </summary>
    Unkown = 0,
    // Configuration / Setup
    PrinterNotConfigured = 100,
    InvalidConfiguration = 101,
    UnsupportedProvider = 102,
    UnsupportedConnectionType = 103,
    UnsupportedPlatform = 104,

    // Connection
    PrinterAlreadyBusy = 200,
    PrinterNotConnected = 201,
    ConnectionFailed = 202,
    /// <summary>
    /// Used by the TCP connection for connect timeouts; its write timeouts use TcpWriteFailed
    /// instead.
    /// </summary>
    ConnectionTimeout = 203,
    DisconnectFailed = 204,

    // Write / Transport
    WriteFailed = 300,
    PartialWrite = 301,
    CutFailed = 302,

    // Render
    RenderFailed = 400,
    FontMissing = 401,

    // Document / Image
    InvalidReceiptDocument = 402,
    InvalidImageData = 403,

    // TCP specific
    TcpInvalidEndpoint = 500,
    TcpConnectionFailed= 501,
    TcpWriteFailed= 502,

    // USB specific
    UsbDeviceNotFound = 600,
    UsbPermissionDenied = 601,
    UsbInterfaceNotFound = 602,

    UsbEndpointNotFound = 603,
    UsbClaimInterfaceFailed = 604,
    UsbWriteFailed = 605,

    // Windows Driver specific
    WindowsPrinterNotFound = 700,
    WindowsOpenPrinterFailed = 701,
    WindowsStartDocumentFailed = 702,
    WindowsStartPageFailed = 703,
    WindowsWritePrinterFailed = 704,
    WindowsEndPageFailed = 705,
    WindowsEndDocumentFailed = 706,
    WindowsClosePrinterFailed = 707,


    // SmartPos-specific
    SmartPosProviderNotAvailable = 800,
    SmartPosPrintFailed = 801,
}
