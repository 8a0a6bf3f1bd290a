using System.Buffers.Binary;
using System.Text;
using System.Text.Json;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Pasargad.Messages;

/// <summary>
/// Represents a Pasargad framed message.
///
/// Wire format:
///
/// 0x00 0x00 0x00 len(Json) Header(0x02 0xF9 0x45 "p3" + 7-byte zero field) Json MAC
///
/// The framing layer does not understand transaction types, cards, or POS routing.
/// It only builds/parses the binary envelope around the Pasargad JSON body.
/// </summary>
public static class PasargadFrameConstants
{
    /// <summary>
    /// Number of bytes used by the big-endian JSON length prefix.
    /// </summary>
    public const int LengthPrefixSize = 4;

    /// <summary>
    /// Number of bytes used by the protocol header after the length prefix.
    ///
    /// 0x02 0xF9 0x45 0x70 0x33 then seven 0x00 bytes = 12 bytes.
    /// </summary>
    public const int ProtocolHeaderSize = 12;

    /// <summary>
    /// Number of bytes used by length prefix + protocol header together.
    /// </summary>
    public const int FullHeaderSize = 16;

    /// <summary>
    /// Number of bytes used by SHA-1 MAC.
    /// </summary>
    public const int MacSize = 20;

    /// <summary>
    /// Defensive upper limit to avoid allocating unbounded buffers.
    /// </summary>
    public const int MaxJsonPayloadBytes = 1024 * 1024;

    /// <summary>
    /// Request protocol header.
    /// </summary>
    public static ReadOnlySpan<byte> RequestHeader => new byte[]
    {
        0x02, 0xF9, 0x45, 0x70, 0x33,
        0x00, 0x00, 0x00, 0x00,
        0x00, 0x00, 0x00
    };
}

/// <summary>
/// Immutable view of one parsed response frame. Header, JsonBytes and Mac are fresh copies taken
/// from the input buffer, so later changes to that buffer do not reach them.
/// </summary>
public sealed record PasargadFrame(
    int JsonLength,
    byte[] Header,
    byte[] JsonBytes,
    byte[] Mac,
    string JsonMessage)
{
    /// <summary>
    /// Builds a complete request frame.
    /// </summary>
    public static byte[] BuildRequestFrame(string jsonMessage)
    {
        // Whitespace-only JSON is rejected here, before encoding, so it gets the same failure as
        // an empty message rather than a length error.
        if (string.IsNullOrWhiteSpace(jsonMessage))
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidJson,
                "Pasargad JSON message cannot be empty.");
        }

        try
        {
            byte[] jsonBytes = Encoding.UTF8.GetBytes(jsonMessage);

            // The prefix carries the UTF-8 byte count, not the character count. Non-ASCII text
            // therefore makes the prefix larger than jsonMessage.Length.
            if (jsonBytes.Length == 0 ||
                jsonBytes.Length > PasargadFrameConstants.MaxJsonPayloadBytes)
            {
                throw new PasargadProtocolException(
                    PasargadProtocolFailure.InvalidLength,
                    $"Invalid Pasargad JSON payload length: {jsonBytes.Length}.");
            }

            // Layout before the MAC is 4 + 12 + JSON bytes. A 100-byte JSON body gives a 116-byte
            // buffer, and the final frame is 136 bytes.
            byte[] frameWithoutMac =
                new byte[
                    PasargadFrameConstants.FullHeaderSize +
                    jsonBytes.Length];

            // The length prefix counts only the JSON. It excludes the header and the MAC, and
            // ParseResponseFrame relies on this when it rebuilds the expected size.
            BinaryPrimitives.WriteInt32BigEndian(
                frameWithoutMac.AsSpan(0, PasargadFrameConstants.LengthPrefixSize),
                jsonBytes.Length);

            PasargadFrameConstants.RequestHeader.CopyTo(
                frameWithoutMac.AsSpan(PasargadFrameConstants.LengthPrefixSize, PasargadFrameConstants.ProtocolHeaderSize));

            jsonBytes.CopyTo(
                frameWithoutMac.AsSpan(PasargadFrameConstants.FullHeaderSize));

            // The MAC covers the length prefix and the header as well as the JSON, so every byte
            // ahead of it must be written first.
            byte[] mac =
                PasargadMac.Generate(frameWithoutMac);

            byte[] result =
                new byte[frameWithoutMac.Length + mac.Length];

            frameWithoutMac.CopyTo(result.AsSpan());

            mac.CopyTo(
                result.AsSpan(frameWithoutMac.Length));

            return result;
        }
        catch (PasargadProtocolException)
        {
            // Protocol exceptions pass through unchanged, so their specific Failure code is not
            // replaced by PacketBuildFailed.
            throw;
        }
        catch (Exception ex)
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.PacketBuildFailed,
                "Failed to build Pasargad request frame.",
                ex);
        }
    }

    /// <summary>
    /// Parses a complete response frame:
    ///
    /// [4-byte JSON length] [12-byte protocol header] [JSON] [20-byte MAC]
    /// </summary>
    public static PasargadFrame ParseResponseFrame(byte[] frameBytes)
    {
        ArgumentNullException.ThrowIfNull(frameBytes);

        // A 36-byte minimum guarantees that the 4-byte prefix read below stays in bounds, even
        // when the JSON is empty.
        const int minFrameSize =
            PasargadFrameConstants.FullHeaderSize +
            PasargadFrameConstants.MacSize;

        if (frameBytes.Length < minFrameSize)
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidFrame,
                $"Pasargad response frame is too short. Length={frameBytes.Length}.");
        }

        try
        {
            ReadOnlySpan<byte> frame =
                frameBytes;

            int jsonLength =
                BinaryPrimitives.ReadInt32BigEndian(
                    frame[..PasargadFrameConstants.LengthPrefixSize]);

            // A prefix with the top bit set reads as a negative Int32, and this check rejects it
            // together with zero and oversized values.
            if (jsonLength <= 0 ||
                jsonLength > PasargadFrameConstants.MaxJsonPayloadBytes)
            {
                throw new PasargadProtocolException(
                    PasargadProtocolFailure.InvalidLength,
                    $"Invalid Pasargad response JSON length: {jsonLength}.");
            }

            int expectedFrameLength =
                PasargadFrameConstants.FullHeaderSize +
                jsonLength +
                PasargadFrameConstants.MacSize;

            // An exact match is required. Trailing bytes after the MAC, or a truncated frame, both
            // fail here before any MAC work is done.
            if (frameBytes.Length != expectedFrameLength)
            {
                throw new PasargadProtocolException(
                    PasargadProtocolFailure.InvalidLength,
                    $"Pasargad response frame length mismatch. Expected={expectedFrameLength}, Actual={frameBytes.Length}.");
            }

            ReadOnlySpan<byte> messageWithoutMac =
                frame[..(expectedFrameLength - PasargadFrameConstants.MacSize)];

            ReadOnlySpan<byte> mac =
                frame[(expectedFrameLength - PasargadFrameConstants.MacSize)..];

            // The MAC is checked before anything is copied or decoded. The header bytes are never
            // compared with RequestHeader; only the MAC protects them.
            if (!PasargadMac.Validate(messageWithoutMac, mac))
            {
                throw new PasargadProtocolException(
                    PasargadProtocolFailure.InvalidMac,
                    "Pasargad response MAC validation failed.");
            }

            byte[] header =
                frame[
                    PasargadFrameConstants.LengthPrefixSize..
                    PasargadFrameConstants.FullHeaderSize]
                .ToArray();

            byte[] jsonBytes =
                frame[
                    PasargadFrameConstants.FullHeaderSize..
                    (PasargadFrameConstants.FullHeaderSize + jsonLength)]
                .ToArray();

            byte[] macBytes =
                mac.ToArray();

            // Invalid UTF-8 sequences are not rejected here. The default decoder replaces them
            // with U+FFFD.
            string jsonMessage =
                Encoding.UTF8.GetString(jsonBytes);

            return new PasargadFrame(
                JsonLength: jsonLength,
                Header: header,
                JsonBytes: jsonBytes,
                Mac: macBytes,
                JsonMessage: jsonMessage);
        }
        catch (PasargadProtocolException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.ResponseParseFailed,
                "Failed to parse Pasargad response frame.",
                ex);
        }
    }
}
