/*
 * Carries a PasargadProtocolFailure code beside the message so callers can branch on Failure; the
 * frame and protocol builders rethrow it unchanged.
 */
namespace Valtetec.Kiosk.Payment.PcPos.Providers.Pasargad.Messages;

public sealed class PasargadProtocolException : Exception
{
    public PasargadProtocolException(
        PasargadProtocolFailure failure,
        string message)
        : base(message)
    {
        Failure = failure;
    }

    public PasargadProtocolException(
        PasargadProtocolFailure failure,
        string message,
        Exception innerException)
        : base(message, innerException)
    {
        Failure = failure;
    }

    public PasargadProtocolFailure Failure { get; }
}
