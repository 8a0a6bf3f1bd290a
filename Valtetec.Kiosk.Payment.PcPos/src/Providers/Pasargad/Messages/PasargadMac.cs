using System.Security.Cryptography;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Pasargad.Messages;

/// <summary>
/// Pasargad MAC helper.
///
/// Pasargad frames use the final 20 bytes as a SHA-1 digest
/// calculated over the whole frame content that comes before the MAC.
///
/// This is a transport integrity mechanism, not a public API authentication key.
/// </summary>
public static class PasargadMac
{
    /// <summary>
    /// Returns a new 20-byte SHA-1 digest of exactly the bytes that come before the MAC in the
    /// frame.
    /// </summary>
    public static byte[] Generate(ReadOnlySpan<byte> messageWithoutMac)
    {
        if (messageWithoutMac.IsEmpty)
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidFrame,
                "Cannot generate Pasargad MAC for an empty message.");
        }

        return SHA1.HashData(messageWithoutMac);
    }

    public static bool Validate(
        ReadOnlySpan<byte> messageWithoutMac,
        ReadOnlySpan<byte> expectedMac)
    {
        // Validate never throws on bad input. Empty data or a MAC of the wrong length simply gives
        // false.
        if (messageWithoutMac.IsEmpty)
        {
            return false;
        }

        if (expectedMac.Length !=
            PasargadFrameConstants.MacSize)
        {
            return false;
        }

        Span<byte> actualMac =
            stackalloc byte[PasargadFrameConstants.MacSize];

        SHA1.HashData(messageWithoutMac, actualMac);

        // Fixed-time comparison keeps the check from revealing how many leading bytes matched.
        return CryptographicOperations.FixedTimeEquals(
            actualMac,
            expectedMac);
    }
}
