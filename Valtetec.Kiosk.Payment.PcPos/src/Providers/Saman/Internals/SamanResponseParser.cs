/*
 * Turns a Saman terminal reply, given as hex text, into a POSResponse. ParseResponse finds the
 * 0300 marker, expands the 8-byte bitmap that follows into ascending field numbers, and walks
 * those fields in order, advancing one shared hex-character cursor. Fixed-length fields are read
 * or skipped in place, while length-prefixed fields go through ReadLengthPrefixedField and hand
 * back the next cursor. Text fields are decoded as Windows-1256 through DecodeHex1256. Every read
 * is bounds-checked first, and any failure ends up as a SamanProtocolException with
 * ResponseParseFailed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Saman.Internals;

internal static class SamanResponseParser
{
    /// <summary>
    /// Registering the code-pages provider must come before GetEncoding, because .NET Core and
    /// later don't ship windows-1256 and would otherwise throw.
    /// </summary>
    static SamanResponseParser()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Windows1256 = Encoding.GetEncoding("windows-1256");
    }

    /// <summary>
    /// Throws SamanProtocolException for empty, short, odd-length or malformed input, and also when
    /// no field 39 sets a response code. Otherwise it returns the filled response.
    /// </summary>
    public static POSResponse ParseResponse(string hexString)
    {
        if (string.IsNullOrWhiteSpace(hexString))
            throw new SamanProtocolException(
                SamanProtocolFailure.ResponseParseFailed,
                "Saman response is empty.");

        // Dashes are removed so that dash-separated hex such as 03-00-... is accepted alongside a
        // plain hex string.
        hexString = hexString.Replace("-", "").Trim();

        // Twenty hex characters is the least that can hold the 4-character marker and the
        // 16-character bitmap.
        if (hexString.Length < 20)
            throw new SamanProtocolException(
                SamanProtocolFailure.ResponseParseFailed,
                "Saman response is too short.");

        if (hexString.Length % 2 != 0)
            throw new SamanProtocolException(
                SamanProtocolFailure.ResponseParseFailed,
                "Saman response hex has odd length.");

        // -1 serves as a sentinel: if no field 39 replaces it, the check after parsing rejects the
        // reply.
        var response = new POSResponse
        {
            ResponseCode = -1
        };

        try
        {
            // Only the first occurrence of the marker counts, and anything before it is ignored.
            var index = hexString.IndexOf(
                "0300",
                StringComparison.OrdinalIgnoreCase);

            if (index < 0)
                throw new SamanProtocolException(
                    SamanProtocolFailure.ResponseParseFailed,
                    "Saman response header 0300 was not found.");

            // Cursor positions count hex characters, so 4 skips the two marker bytes and each
            // field width below is twice its byte count.
            var currentIndex = index + 4;

            var bitmapHex = ReadRequired(
                hexString,
                currentIndex,
                16,
                "Saman response bitmap is missing or incomplete.");

            // Example: a bitmap starting with "30" gives bits 0011 0000, so the field list begins
            // 3, 4.
            var fields = ParseBitmap(bitmapHex);
            currentIndex += 16;

            var endOfFields = false;

            // Fields must be consumed in bitmap order because each field's start depends on the
            // widths of all earlier fields. The loop stops quietly if the cursor runs past the
            // data.
            foreach (var field in fields)
            {
                if (currentIndex >= hexString.Length)
                    break;

                switch (field)
                {
                    // Three bytes are skipped unread, and the check runs against the field's start
                    // position.
                    case 3:
                        currentIndex += 6;
                        EnsureCanRead(hexString, currentIndex - 6, 6,
                            "Saman response processing code is incomplete.");
                        break;

                    // The 12 characters are parsed directly as decimal digits, not hex-decoded:
                    // "000000150000" gives 150000. If parsing fails, Price stays unset, but the
                    // cursor still moves on.
                    case 4:
                        {
                            var valueText = ReadRequired(
                                hexString,
                                currentIndex,
                                12,
                                "Saman response amount field is incomplete.");

                            if (decimal.TryParse(valueText, out var amount))
                                response.Price = amount;

                            currentIndex += 12;
                            break;
                        }

                    case 6:
                        {
                            var valueText = ReadRequired(
                                hexString,
                                currentIndex,
                                12,
                                "Saman response affected amount field is incomplete.");

                            if (decimal.TryParse(valueText, out var amount))
                                response.AffectedPrice = amount;

                            currentIndex += 12;
                            break;
                        }

                    case 11:
                        response.SnumberOrSerialTransaction = ReadRequired(
                            hexString,
                            currentIndex,
                            6,
                            "Saman response serial field is incomplete.");

                        currentIndex += 6;
                        break;

                    // Only hours and minutes are kept: "143025" becomes "1430".
                    case 12:
                        {
                            var time = ReadRequired(
                                hexString,
                                currentIndex,
                                6,
                                "Saman response time field is incomplete.");

                            response.Time = time.Length >= 4
                                ? time[..4]
                                : time;

                            currentIndex += 6;
                            break;
                        }

                    case 13:
                        response.DateGregorian = ReadRequired(
                            hexString,
                            currentIndex,
                            4,
                            "Saman response date field is incomplete.");

                        currentIndex += 4;
                        break;

                    // Two bytes are checked and skipped without storing anything.
                    case 25:
                        EnsureCanRead(
                            hexString,
                            currentIndex,
                            4,
                            "Saman response field 25 is incomplete.");

                        currentIndex += 4;
                        break;

                    // Twelve bytes of text: 24 hex characters decode to a 12-character RRN.
                    case 37:
                        {
                            var rrn = ReadRequired(
                                hexString,
                                currentIndex,
                                24,
                                "Saman response RRN field is incomplete.");

                            response.RefNumberOrRRN = DecodeHex1256(rrn);
                            currentIndex += 24;
                            break;
                        }

                    case 38:
                        {
                            var trace = ReadRequired(
                                hexString,
                                currentIndex,
                                12,
                                "Saman response trace field is incomplete.");

                            response.ResNumberOrTraceNumber =
                                DecodeHex1256(trace);

                            currentIndex += 12;
                            break;
                        }

                    // Two bytes of text, for example "3030" decoding to "00" and giving 0.
                    // Non-numeric text throws here instead of being skipped.
                    case 39:
                        {
                            var code = DecodeHex1256(
                                ReadRequired(
                                    hexString,
                                    currentIndex,
                                    4,
                                    "Saman response code field is incomplete."));

                            if (!int.TryParse(code, out var parsedCode))
                                throw new SamanProtocolException(
                                    SamanProtocolFailure.ResponseParseFailed,
                                    $"Saman response code is invalid: '{code}'.");

                            response.ResponseCode = parsedCode;
                            currentIndex += 4;
                            break;
                        }

                    case 41:
                        {
                            var terminalHex = ReadRequired(
                                hexString,
                                currentIndex,
                                16,
                                "Saman response terminal id field is incomplete.");

                            response.TerminalID = DecodeHex1256(terminalHex);
                            currentIndex += 16;
                            break;
                        }

                    // Field 41 comes earlier in bitmap order, so this value only fills TerminalID
                    // when 41 was absent or blank.
                    case 43:
                        {
                            var terminalHex = ReadRequired(
                                hexString,
                                currentIndex,
                                16,
                                "Saman response field 43 is incomplete.");

                            if (string.IsNullOrWhiteSpace(response.TerminalID))
                                response.TerminalID = DecodeHex1256(terminalHex);

                            currentIndex += 16;
                            break;
                        }

                    // Field 44 is read and discarded, and field 46 may set date or card data; both
                    // advance the cursor past their length prefix and data.
                    case 44:
                    case 46:
                        currentIndex = ReadVariableField(
                            hexString,
                            currentIndex,
                            field,
                            response);
                        break;

                    case 47:
                        currentIndex = ReadVariableField47(
                            hexString,
                            currentIndex,
                            response);
                        break;

                    // These length-prefixed fields are skipped, but their lengths are still
                    // validated.
                    case 48:
                    case 49:
                    case 60:
                    case 61:
                        currentIndex = SkipVariableField(
                            hexString,
                            currentIndex,
                            $"Saman response field {field} is incomplete.");
                        break;

                    // Coming after fields 4 and 6 in bitmap order, a parsable value here
                    // overwrites any Price set by them.
                    case 45:
                    case 54:
                        currentIndex = ReadAmountVariableField(
                            hexString,
                            currentIndex,
                            response);
                        break;

                    case 62:
                        currentIndex = ReadCardNumberVariableField(
                            hexString,
                            currentIndex,
                            response,
                            fullCardNumber: false);
                        break;

                    case 63:
                        currentIndex = ReadCardNumberVariableField(
                            hexString,
                            currentIndex,
                            response,
                            fullCardNumber: true);
                        break;

                    // An unhandled field number ends parsing, because its width is unknown and no
                    // later field could be located. If the bitmap's first bit is set, field 1
                    // comes first and stops the walk at once.
                    default:
                        endOfFields = true;
                        break;
                }

                if (endOfFields)
                    break;
            }

            // The affected amount is used as a fallback when no nonzero price was found.
            if (response.Price is null or 0 &&
                response.AffectedPrice > 0)
                response.Price = response.AffectedPrice;
        }
        catch (SamanProtocolException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new SamanProtocolException(
                SamanProtocolFailure.ResponseParseFailed,
                "Saman response parsing failed.",
                ex);
        }

        // This also rejects a reply whose field 39 really parsed to -1.
        if (response.ResponseCode == -1)
            throw new SamanProtocolException(
                SamanProtocolFailure.ResponseParseFailed,
                "Saman response did not contain a valid response code.");

        return response;
    }

    /// <summary>
    /// Only field 46 stores data, and only when its length matches one of two shapes; other lengths
    /// are consumed without effect.
    /// </summary>
    private static int ReadVariableField(
        string hexString,
        int currentIndex,
        int fieldId,
        POSResponse response)
    {
        var (data, nextIndex) = ReadLengthPrefixedField(
            hexString,
            currentIndex,
            $"Saman response field {fieldId} length/data is incomplete.");

        if (fieldId == 46)
        {
            // 42 hex characters are 21 bytes. The first 10 bytes decode to the Jalali date with
            // slashes removed, and all 21 decode to the date-time text. A 28-character (14-byte)
            // payload is taken as the card number.
            if (data.Length == 42)
            {
                if (data.Length >= 20)
                {
                    var dateJalali = DecodeHex1256(data[..20]);
                    response.DateJalai = dateJalali.Replace("/", "");
                }

                response.DateTimeJalali = DecodeHex1256(data);
            }
            else if (data.Length == 28)
            {
                response.CardNumber = DecodeHex1256(data);
            }
        }

        return nextIndex;
    }

    private static int ReadVariableField47(
        string hexString,
        int currentIndex,
        POSResponse response)
    {
        var (data, nextIndex) = ReadLengthPrefixedField(
            hexString,
            currentIndex,
            "Saman response field 47 length/data is incomplete.");

        // Only a 64-byte payload (128 hex characters) is stored as the full card number; other
        // lengths are skipped.
        if (data.Length == 128)
            response.CardNumberFull = DecodeHex1256(data);

        return nextIndex;
    }

    /// <summary>
    /// Decodes the payload to text before parsing, unlike field 4, whose digits are read straight
    /// from the hex.
    /// </summary>
    private static int ReadAmountVariableField(
        string hexString,
        int currentIndex,
        POSResponse response)
    {
        var (data, nextIndex) = ReadLengthPrefixedField(
            hexString,
            currentIndex,
            "Saman response amount variable field is incomplete.");

        var decoded = DecodeHex1256(data);

        if (decimal.TryParse(decoded, out var amount))
            response.Price = amount;

        return nextIndex;
    }

    /// <summary>
    /// Fields 62 and 63 share this path and differ only in which card-number property receives the
    /// decoded text.
    /// </summary>
    private static int ReadCardNumberVariableField(
        string hexString,
        int currentIndex,
        POSResponse response,
        bool fullCardNumber)
    {
        var (data, nextIndex) = ReadLengthPrefixedField(
            hexString,
            currentIndex,
            "Saman response card number variable field is incomplete.");

        var decoded = DecodeHex1256(data);

        if (fullCardNumber)
            response.CardNumberFull = decoded;
        else
            response.CardNumber = decoded;

        return nextIndex;
    }

    private static int SkipVariableField(
        string hexString,
        int currentIndex,
        string errorMessage)
    {
        var (_, nextIndex) = ReadLengthPrefixedField(
            hexString,
            currentIndex,
            errorMessage);

        return nextIndex;
    }

    /// <summary>
    /// The 4-character prefix is parsed as a decimal byte count, not as hex: "0021" means 21 bytes,
    /// so 42 hex characters are read and the returned cursor is start + 4 + 42.
    /// </summary>
    private static (string Data, int NextIndex) ReadLengthPrefixedField(
        string hexString,
        int currentIndex,
        string errorMessage)
    {
        var lengthHex = ReadRequired(
            hexString,
            currentIndex,
            4,
            errorMessage);

        // Negative counts are rejected explicitly, since the default integer parsing accepts a
        // leading minus sign.
        if (!int.TryParse(lengthHex, out var bytesAmount) ||
            bytesAmount < 0)
            throw new SamanProtocolException(
                SamanProtocolFailure.ResponseParseFailed,
                $"Saman response variable field length is invalid: '{lengthHex}'.");

        var dataLength = bytesAmount * 2;

        var data = ReadRequired(
            hexString,
            currentIndex + 4,
            dataLength,
            errorMessage);

        return (data, currentIndex + 4 + dataLength);
    }

    /// <summary>
    /// Each of the 16 hex digits expands to 4 bits, giving 64 flags. A set bit at zero-based
    /// position i marks field i + 1, so the list comes out ascending.
    /// </summary>
    private static List<int> ParseBitmap(string bitmapHex)
    {
        if (string.IsNullOrWhiteSpace(bitmapHex) || bitmapHex.Length != 16)
            throw new SamanProtocolException(
                SamanProtocolFailure.ResponseParseFailed,
                "Saman response bitmap must be exactly 8 bytes.");

        var fields = new List<int>();
        var bitText = new StringBuilder();

        foreach (var c in bitmapHex)
        {
            try
            {
                var value = Convert.ToInt32(c.ToString(), 16);
                // PadLeft keeps leading zeros, so a digit such as '3' becomes "0011" and not "11",
                // which keeps every later field number aligned.
                bitText.Append(Convert.ToString(value, 2).PadLeft(4, '0'));
            }
            catch (Exception ex)
            {
                throw new SamanProtocolException(
                    SamanProtocolFailure.ResponseParseFailed,
                    "Saman response bitmap contains invalid hex.",
                    ex);
            }
        }

        var bits = bitText.ToString();

        for (var i = 0; i < bits.Length; i++)
        {
            if (bits[i] == '1')
                fields.Add(i + 1);
        }

        return fields;
    }

    private static string ReadRequired(
        string source,
        int start,
        int length,
        string errorMessage)
    {
        // Checking first turns Substring's out-of-range exception into a protocol exception with a
        // field-specific message.
        EnsureCanRead(source, start, length, errorMessage);
        return source.Substring(start, length);
    }

    private static void EnsureCanRead(
        string source,
        int start,
        int length,
        string errorMessage)
    {
        // Negative starts or lengths and any read past the end all fail with the caller's message.
        if (start < 0 ||
            length < 0 ||
            start + length > source.Length)
            throw new SamanProtocolException(
                SamanProtocolFailure.ResponseParseFailed,
                errorMessage);
    }

    /// <summary>
    /// Null or whitespace input gives an empty string instead of an error, so empty length-prefixed
    /// fields decode to "".
    /// </summary>
    private static string DecodeHex1256(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return string.Empty;

        if (hex.Length % 2 != 0)
            throw new SamanProtocolException(
                SamanProtocolFailure.ResponseParseFailed,
                "Saman response contains odd-length hex data.");

        try
        {
            var bytes = new byte[hex.Length / 2];

            for (var i = 0; i < hex.Length; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);

            // NUL padding and then surrounding whitespace are trimmed: bytes 31 32 00 00 decode to
            // "12".
            return Windows1256.GetString(bytes).Trim('\0').Trim();
        }
        catch (Exception ex)
        {
            throw new SamanProtocolException(
                SamanProtocolFailure.ResponseParseFailed,
                "Saman response contains invalid hex data.",
                ex);
        }
    }

    /// <summary>
    /// Assigned once by the static constructor before any parsing method can run.
    /// </summary>
    private static readonly Encoding Windows1256;
}
