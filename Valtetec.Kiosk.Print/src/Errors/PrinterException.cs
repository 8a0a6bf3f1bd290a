/*
 * Exception that carries a PrinterErrorCode alongside its message and optional inner cause;
 * ToString puts the code in brackets ahead of the standard exception text.
 */
namespace Valtetec.Kiosk.Print.Errors;

public sealed class PrinterException : Exception
{
    public PrinterErrorCode ErrorCode { get; }

    public PrinterException(
        PrinterErrorCode errorCode,
        string message)
        : base(message)
    {
        ErrorCode = errorCode;
    }

    public PrinterException(
        PrinterErrorCode errorCode,
        string message,
        Exception innerException)
        : base(message, innerException)
    {
        ErrorCode = errorCode;
    }

    public override string ToString()
        => $"[{ErrorCode}] {base.ToString()}";
}
