/*
 * Exception that carries a ParsianProtocolFailure kind with its message, so callers can branch on
 * the failure; the second constructor also keeps the wrapped cause as InnerException.
 */
using System;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Parsian.Internals;

internal sealed class ParsianProtocolException : Exception
{
    public ParsianProtocolException(ParsianProtocolFailure failure, string message)
        : base(message)
    {
        Failure = failure;
    }

    public ParsianProtocolException(ParsianProtocolFailure failure, string message, Exception innerException)
        : base(message, innerException)
    {
        Failure = failure;
    }

    public ParsianProtocolFailure Failure { get; }
}
