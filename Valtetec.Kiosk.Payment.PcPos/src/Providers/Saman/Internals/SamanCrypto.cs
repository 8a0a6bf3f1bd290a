/*
 * Computes an 8-byte DES CBC-MAC: the message is encrypted in CBC mode under a fixed key, with an
 * IV of zero bytes and zero padding, and the last ciphertext block becomes the MAC. Empty input
 * and an all-zero result are rejected, and every failure surfaces as a SamanProtocolException with
 * the MacGenerationFailed category.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Saman.Internals;

internal static class SamanCrypto
{
    private static readonly byte[] SSP_KEY = [0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF];

    /// <summary>
    /// Example: a 13-byte message is zero-padded to 16 bytes and encrypted into two blocks, and
    /// output bytes 8 to 15 are returned.
    /// </summary>
    public static byte[] CalculateMAC(byte[] message)
    {
        if (message is null || message.Length == 0)
        {
            throw new SamanProtocolException(SamanProtocolFailure.MacGenerationFailed, "Saman MAC generation failed because input message is empty.");
        }

        try
        {
            using var des = DES.Create();
            // Zero padding adds no block when the length is already a multiple of 8.
            des.Padding = PaddingMode.Zeros;
            des.Key = SSP_KEY;
            des.IV = new byte[8];
            des.Mode = CipherMode.CBC;

            using var encryptor = des.CreateEncryptor();
            var encrypted = encryptor.TransformFinalBlock(message, 0, message.Length);
            if (encrypted.Length < 8)
            {
                throw new SamanProtocolException(SamanProtocolFailure.MacGenerationFailed, "Saman MAC generation failed because encrypted output is shorter than 8 bytes.");
            }

            var mac = new byte[8];
            Array.Copy(encrypted, encrypted.Length - 8, mac, 0, 8);
            EnsureValidMac(mac);
            return mac;
        }
        catch (SamanProtocolException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new SamanProtocolException(SamanProtocolFailure.MacGenerationFailed, "Saman MAC generation failed.", ex);
        }
    }

    private static void EnsureValidMac(byte[] mac)
    {
        if (mac.Length == 0)
        {
            throw new SamanProtocolException(SamanProtocolFailure.MacGenerationFailed, "Saman MAC generation returned an empty MAC.");
        }

        if (mac.All(value => value == 0))
        {
            throw new SamanProtocolException(SamanProtocolFailure.MacGenerationFailed, "Saman MAC generation returned an all-zero MAC.");
        }
    }
}
