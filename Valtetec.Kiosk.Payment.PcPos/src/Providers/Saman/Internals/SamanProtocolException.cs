/*
 * An exception that carries a SamanProtocolFailure category alongside its message and an optional
 * inner cause.
 */
using System;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Saman.Internals;

public sealed class SamanProtocolException : Exception
{
    public SamanProtocolException(SamanProtocolFailure failure, string message)
        : base(message)
    {
        Failure = failure;
    }

    public SamanProtocolException(SamanProtocolFailure failure, string message, Exception innerException)
        : base(message, innerException)
    {
        Failure = failure;
    }

    /// <summary>
    /// Only the constructors set this, so callers can branch on it.
    /// </summary>
    public SamanProtocolFailure Failure { get; }
}
