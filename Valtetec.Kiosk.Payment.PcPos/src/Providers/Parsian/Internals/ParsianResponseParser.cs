/*
 * Turns a raw Parsian POS reply into a POSResponse. The bytes are decoded as Windows-1256 and
 * trimmed, then ExtractPayload strips the 4-digit outer length header. ParseTags walks the records
 * left in the payload: each is a 2-character tag, a 3-digit length and a value. It recurses into
 * values that look like records themselves and passes the rest to ApplyTag, which fills response
 * fields. A reply with no RS tag and any unexpected error both surface as ParsianProtocolException
 * with ResponseParseFailed.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Parsian.Internals;

internal static class ParsianResponseParser
{
    private static readonly Encoding Windows1256Encoding;

    /// <summary>
    /// Code page 1256 is not built into .NET Core encodings, so GetEncoding(1256) would throw
    /// without registering CodePagesEncodingProvider first.
    /// </summary>
    static ParsianResponseParser()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Windows1256Encoding = Encoding.GetEncoding(1256);
    }

    public static POSResponse ParseResponse(byte[] responseBytes)
    {
        if (responseBytes is null || responseBytes.Length == 0)
        {
            throw new ParsianProtocolException(ParsianProtocolFailure.ResponseParseFailed,
                "Parsian response bytes are empty.");
        }

        // Trailing NULs, line breaks and spaces are removed so that buffer padding is not read as
        // tag data.
        var responseText = Windows1256Encoding.GetString(responseBytes).TrimEnd('\0', '\r', '\n', ' ');
        return ParseResponse(responseText);
    }

    /// <summary>
    /// Also the entry point for callers that already hold text, which is why ExtractPayload trims
    /// again.
    /// </summary>
    public static POSResponse ParseResponse(string responseText)
    {
        if (string.IsNullOrWhiteSpace(responseText))
        {
            throw new ParsianProtocolException(ParsianProtocolFailure.ResponseParseFailed,
                "Parsian response text is empty.");
        }

        try
        {
            var payload = ExtractPayload(responseText);
            // -1 marks "no RS seen". An RS value of exactly -1 is therefore treated as missing and
            // also throws.
            var response = new POSResponse { ResponseCode = -1 };
            ParseTags(payload, response);

            if (response.ResponseCode == -1)
            {
                throw new ParsianProtocolException(ParsianProtocolFailure.ResponseParseFailed,
                    $"Parsian response did not contain a valid RS tag. Response='{responseText}'.");
            }

            return response;
        }
        catch (ParsianProtocolException)
        {
            // Rethrown unchanged so its specific failure kind is not replaced by the generic wrap
            // below.
            throw;
        }
        catch (Exception exception)
        {
            // Anything else, such as a Substring range error, is wrapped with the original as
            // InnerException.
            throw new ParsianProtocolException(ParsianProtocolFailure.ResponseParseFailed,
                "Failed to parse Parsian response.", exception);
        }
    }

    /// <summary>
    /// Example: "0016RQ011PR006000000" has a declared length of 16 and 16 characters available, so
    /// it returns "RQ011PR006000000". ParseTags then unwraps the RQ record.
    /// </summary>
    private static string ExtractPayload(string responseText)
    {
        var normalized = responseText.TrimEnd('\0', '\r', '\n', ' ');
        if (normalized.Length < 4)
        {
            throw new ParsianProtocolException(ParsianProtocolFailure.ResponseParseFailed,
                "Parsian response is shorter than the 4-character length header.");
        }

        // NumberStyles.None rejects signs and spaces. If the first four characters are not all
        // digits, the whole text is treated as the payload.
        if (!int.TryParse(normalized[..4], NumberStyles.None, CultureInfo.InvariantCulture, out var declaredLength))
        {
            // Some responses may already arrive as a stripped RQ...RS payload in tests. Keep this
            // non-fatal as long as RQ/RS tags are still parseable.
            return normalized;
        }

        if (declaredLength < 0)
        {
            throw new ParsianProtocolException(ParsianProtocolFailure.ResponseParseFailed,
                $"Parsian response length is invalid: {declaredLength}.");
        }

        var availableBytes = normalized.Length - 4;
        // A 4-digit header with nothing after it is rejected here, before Substring.
        if (availableBytes <= 0)
        {
            throw new ParsianProtocolException(ParsianProtocolFailure.ResponseParseFailed,
                "Parsian response length header exists but payload is empty.");
        }

        // The send path sometimes uses a declared outer length that is treated as a maximum/read-fill
        // length. The authoritative packet boundary is RQ + inner payload, and RS is the last tag.
        // Therefore, cap the payload at both declaredLength and available bytes.
        var payloadLength = Math.Min(declaredLength, availableBytes);
        // A header of "9999" over 20 characters takes 20. A header of "0000" gives an empty
        // payload, which leaves no RS tag and fails later.
        return normalized.Substring(4, payloadLength);
    }

    /// <summary>
    /// Records are written into the same response, so when a tag appears more than once, the last
    /// one wins, nested ones included.
    /// </summary>
    private static void ParseTags(string payload, POSResponse response)
    {
        var index = 0;
        while (index < payload.Length)
        {
            // Fewer than 5 characters cannot hold a tag and length, so the trailing remainder is
            // ignored without error.
            if (index + 5 > payload.Length)
            {
                break;
            }

            var tag = payload.Substring(index, 2);
            index += 2;

            var lengthText = payload.Substring(index, 3);
            index += 3;

            if (!int.TryParse(lengthText, NumberStyles.None, CultureInfo.InvariantCulture, out var valueLength) ||
                valueLength < 0 ||
                index + valueLength > payload.Length)
            {
                // A non-numeric length or a value running past the end stops parsing. Fields
                // already applied are kept.
                break;
            }

            var value = payload.Substring(index, valueLength);
            index += valueLength;

            // Some Parsian disconnect/final responses may carry nested RQ wrappers. Parse nested
            // known tags defensively before falling back to ignoring the raw wrapper.
            if (LooksLikeNestedTlv(value))
            {
                // A value is recursed into instead of stored whenever its start fits the record
                // shape, whatever its tag.
                ParseTags(value, response);
            }
            else
            {
                ApplyTag(tag, value, response);
            }
        }
    }

    /// <summary>
    /// Tags not listed below are skipped silently.
    /// </summary>
    private static void ApplyTag(string tag, string value, POSResponse response)
    {
        var trimmedValue = value.Trim();

        switch (tag)
        {
            case "RQ":
                // Defensive nested parse. A normal RQ wrapper must be removed by ExtractPayload first.
                ParseTags(trimmedValue, response);
                break;

            case "RS":
                // A non-integer RS value throws instead of leaving -1.
                response.ResponseCode = ParseResponseCode(trimmedValue);
                break;

            case "AM":
                // AM never throws. An unparsable amount becomes null.
                response.Price = ParseAmount(trimmedValue);
                break;

            case "RN":
                response.RefNumberOrRRN = trimmedValue;
                break;

            case "TR":
                response.ResNumberOrTraceNumber = trimmedValue;
                break;

            case "TM":
                response.TerminalID = trimmedValue;
                break;

            case "PN":
                ApplyCardNumber(response, trimmedValue);
                break;

            case "TI":
                ApplyDateTime(response, trimmedValue);
                break;

            case "SR":
                response.SnumberOrSerialTransaction = trimmedValue;
                break;
        }
    }

    /// <summary>
    /// Only the first record header is checked. "PR006000000" passes: P and R are not digits, "006"
    /// is 6, and 11 ≥ 5 + 6. A value such as "AB123…" with enough characters after it passes too.
    /// </summary>
    private static bool LooksLikeNestedTlv(string value)
    {
        if (value.Length < 5)
        {
            return false;
        }

        // A digit in either tag position rules out plain numeric values such as RRNs or date
        // strings.
        if (char.IsDigit(value[0]) || char.IsDigit(value[1]))
        {
            return false;
        }

        if (!int.TryParse(value.Substring(2, 3), NumberStyles.None, CultureInfo.InvariantCulture, out var nestedLength))
        {
            return false;
        }

        return nestedLength >= 0 && value.Length >= 5 + nestedLength;
    }

    private static int ParseResponseCode(string value)
    {
        // NumberStyles.Integer allows a leading sign and surrounding whitespace, so "-1" and " 00"
        // both parse.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
        {
            throw new ParsianProtocolException(ParsianProtocolFailure.ResponseParseFailed,
                $"Invalid Parsian response code value: '{value}'.");
        }

        return number;
    }

    private static decimal? ParseAmount(string value)
    {
        // Thousands separators are dropped first: "1,250,000" becomes 1250000.
        var normalized = value.Replace(",", string.Empty, StringComparison.Ordinal).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return null;
        }

        return decimal.TryParse(normalized, NumberStyles.Number, CultureInfo.InvariantCulture, out var amount)
            ? amount
            : null;
    }

    private static void ApplyCardNumber(POSResponse response, string cardNumber)
    {
        if (string.IsNullOrWhiteSpace(cardNumber))
        {
            return;
        }

        // The vendor sample comment says PN may be "masked card number", but live behavior may vary by terminal.
        // If the terminal returns an already masked value, keep it. If it returns a full number, store it in full
        // and keep CardNumber masked for display.
        if (cardNumber.Contains('*', StringComparison.Ordinal))
        {
            response.CardNumber = cardNumber;
            return;
        }

        response.CardNumberFull = cardNumber;
        response.CardNumber = MaskCardNumber(cardNumber);
    }

    private static string MaskCardNumber(string cardNumber)
    {
        // Non-digits are dropped, so the masked form has no separators. For example,
        // "6037-9912-3456-7890" becomes "603799******7890".
        var digits = new string(cardNumber.Where(char.IsDigit).ToArray());
        if (digits.Length < 10)
        {
            // Fewer than 10 digits is too short for a 6+4 split, so the input is returned as
            // given.
            return cardNumber;
        }

        var first = digits.Substring(0, 6);
        var last = digits.Substring(digits.Length - 4, 4);
        // With exactly 10 digits there are no stars, and all digits stay visible.
        var middle = new string('*', Math.Max(0, digits.Length - 10));
        return first + middle + last;
    }

    private static void ApplyDateTime(POSResponse response, string dateTime)
    {
        if (string.IsNullOrWhiteSpace(dateTime))
        {
            return;
        }

        // The raw value is always kept. The splits below only cut fixed positions and do not
        // validate separators.
        response.DateTimeGregorian = dateTime;

        // The vendor sample gives "YYYY.MM.DD HH:mm:ss" for TI. Ignore formatting failures quietly
        // because the raw value is still preserved for POS logic.
        if (dateTime.Length >= 10)
        {
            // Characters 0–9 are taken as the date part.
            response.DateGregorian = dateTime.Substring(0, 10);
        }

        if (dateTime.Length >= 19)
        {
            // Needs at least 19 characters: the time is characters 11–18, after the separator at
            // 10. Lengths 10–18 set the date only.
            response.Time = dateTime.Substring(11, 8);
        }
    }
}
