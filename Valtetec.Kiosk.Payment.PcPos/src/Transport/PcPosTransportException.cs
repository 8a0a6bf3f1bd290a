namespace Valtetec.Kiosk.Payment.PcPos.Transport;

/// <summary>
/// Exception that carries a classified PcPos transport failure.
/// </summary>
public sealed class PcPosTransportException : Exception
{
    /// <summary>
    /// Initializes a new PcPos transport exception.
    /// </summary>
    public PcPosTransportException(PcPosTransportFailure failure, string message)
        : base(message)
    {
        // Failure lets callers branch on the failure category without parsing the message text.
        Failure = failure;
    }

    /// <summary>
    /// Initializes a new PcPos transport exception with an inner exception.
    /// </summary>
    public PcPosTransportException(PcPosTransportFailure failure, string message, Exception innerException)
        : base(message, innerException)
    {
        // Like the other constructor, this keeps the classification and also preserves the
        // underlying socket or I/O error as InnerException.
        Failure = failure;
    }

    /// <summary>
    /// Gets the classified transport failure.
    /// </summary>
    public PcPosTransportFailure Failure { get; }
}
