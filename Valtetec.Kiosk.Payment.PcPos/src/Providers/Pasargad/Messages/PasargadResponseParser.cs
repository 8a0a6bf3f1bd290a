/*
 * Turns Pasargad POS replies into the shared POSResponse model. PasargadFrame unwraps the byte
 * frame, and the JSON inside is deserialized into PasargadJsonResponse. ParseJson maps its string
 * fields, parses the response code and amount, and splits the transaction date-time at its first
 * space. The inquiry path runs the same mapping, then lets key=value pairs from the Additional
 * field override the code, messages, amount, reference, trace, terminal, card and date-time.
 * Failures mostly reach callers as PasargadProtocolException: JSON errors are tagged InvalidJson
 * and other faults ResponseParseFailed, though ParseJsonResponse passes non-JSON exceptions
 * through unwrapped.
 */
using System.Text.Json;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Pasargad.Messages;

/// <summary>
/// Parses Pasargad JSON response/inquiry responses and maps them to the common <see cref="POSResponse"/> shape.
/// </summary>
public static class PasargadResponseParser
{
    #region Constants

    /// <summary>
    /// Shared by every deserialization here; case-insensitive matching lets a property such as
    /// "respCode" or "RESPCODE" fill RespCode.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    #endregion

    #region Public Methods

    /// <summary>
    /// Parses a raw Pasargad response frame and returns a normalized POS response.
    /// </summary>
    /// <param name="frameBytes">Raw frame bytes, including STX, LRC, and ETX.</param>
    /// <returns>A normalized POS response.</returns>
    public static POSResponse ParseResponseFrame(byte[] frameBytes)
    {
        ArgumentNullException.ThrowIfNull(frameBytes);

        // Protocol exceptions from the frame or JSON step pass through with their own failure
        // kind; anything else is wrapped as ResponseParseFailed, so callers only need to catch
        // PasargadProtocolException.
        try
        {
            var frame = PasargadFrame.ParseResponseFrame(frameBytes);
            return ParseJson(frame.JsonMessage);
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

    /// <summary>
    /// Parses a decrypted Pasargad JSON message and returns a normalized POS response.
    /// </summary>
    /// <param name="jsonMessage">Pasargad JSON message.</param>
    /// <returns>A normalized POS response.</returns>
    public static POSResponse ParseJson(string jsonMessage)
    {
        // Null, empty and whitespace-only input are rejected before the deserializer sees them,
        // and are reported as InvalidJson rather than as a JsonException.
        if (string.IsNullOrWhiteSpace(jsonMessage))
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidJson,
                "Pasargad response JSON cannot be empty.");
        }

        try
        {
            var json =
                JsonSerializer.Deserialize<PasargadJsonResponse>(
                    jsonMessage,
                    JsonOptions);

            if (json is null)
            {
                throw new PasargadProtocolException(
                    PasargadProtocolFailure.InvalidJson,
                    "Pasargad response JSON deserialized to null.");
            }

            // Throws when RespCode is missing or not an integer, so a reply without a usable code
            // never yields a POSResponse.
            var responseCode =
                ParseResponseCode(json.RespCode);

            var messages =
                PasargadErrorTranslator.GetMessage(responseCode);

            var amount =
                ParseAmount(json.Amt);

            // A non-blank Msg from the device fills both the English and Persian text; only when
            // Msg is blank do both come from the translator. Price and AffectedPrice get the same
            // value. CardNumberFull receives the last-four-digits field, and the Gregorian fields
            // are always null.
            return new POSResponse
            {
                ResponseCode = responseCode,

                ResponseEnglish =
                    string.IsNullOrWhiteSpace(json.Msg)
                        ? messages.English
                        : json.Msg,

                ResponsePersian =
                    string.IsNullOrWhiteSpace(json.Msg)
                        ? messages.Persian
                        : json.Msg,

                Price = amount,
                AffectedPrice = amount,

                RefNumberOrRRN = Normalize(json.RRN),
                ResNumberOrTraceNumber = Normalize(json.Trace),
                SnumberOrSerialTransaction = Normalize(json.SerialNo),

                TerminalID = Normalize(json.TerminalId),

                CardNumber = Normalize(json.MaskedCardNo),
                CardNumberFull = Normalize(json.LastFourDigitsOfCard),

                DateTimeJalali = Normalize(json.TransDateTime),
                DateTimeGregorian = null,

                DateJalai = ExtractDate(json.TransDateTime),
                DateGregorian = null,

                Time = ExtractTime(json.TransDateTime)
            };
        }
        catch (PasargadProtocolException)
        {
            // Keeps the InvalidJson failure kind from the null check above instead of letting the
            // general catch below relabel it.
            throw;
        }
        catch (JsonException ex)
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidJson,
                "Invalid Pasargad response JSON.",
                ex);
        }
        catch (Exception ex)
        {
            // Covers non-JSON faults raised while mapping, such as those from the translator, and
            // tags them ResponseParseFailed.
            throw new PasargadProtocolException(
                PasargadProtocolFailure.ResponseParseFailed,
                "Failed to parse Pasargad response JSON.",
                ex);
        }
    }

    /// <summary>
    /// Parses a decrypted Pasargad JSON message and returns the raw JSON model.
    /// </summary>
    /// <param name="jsonMessage">Pasargad JSON message.</param>
    /// <returns>The raw parsed JSON response.</returns>
    public static PasargadJsonResponse ParseJsonResponse(
        string jsonMessage)
    {
        if (string.IsNullOrWhiteSpace(jsonMessage))
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidJson,
                "Pasargad response JSON cannot be empty.");
        }

        try
        {
            // Unlike ParseJson, there is no general catch here, so exceptions other than
            // JsonException and PasargadProtocolException reach the caller as they are.
            return
                JsonSerializer.Deserialize<PasargadJsonResponse>(
                    jsonMessage,
                    JsonOptions)

                ?? throw new PasargadProtocolException(
                    PasargadProtocolFailure.InvalidJson,
                    "Pasargad response JSON deserialized to null.");
        }
        catch (PasargadProtocolException)
        {
            throw;
        }
        catch (JsonException ex)
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidJson,
                "Invalid Pasargad response JSON.",
                ex);
        }
    }

    /// <summary>
    /// Parses a Pasargad RespCode string.
    /// </summary>
    public static int ParseResponseCode(string? responseCode)
    {
        if (string.IsNullOrWhiteSpace(responseCode))
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.ResponseParseFailed,
                "Pasargad response does not contain RespCode.");
        }

        // Surrounding whitespace is removed before parsing. For example, " 05 " becomes "05" and
        // returns 5, and "-1" is accepted because NumberStyles.Integer allows a leading sign.
        var normalized = responseCode.Trim();

        if (int.TryParse(
            normalized,
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var parsed))
        {
            return parsed;
        }

        if (normalized.All(c => c == '0'))
        {
            return 0;
        }

        // Reached for non-numeric text such as "OK" and for values outside the int range such as
        // "99999999999"; the message quotes the untrimmed input.
        throw new PasargadProtocolException(
            PasargadProtocolFailure.ResponseParseFailed,
            $"Invalid Pasargad RespCode: {responseCode}.");
    }

    /// <summary>
    /// Extracts the transaction sequence number.
    /// </summary>
    public static string? ExtractSequenceNumber(
        POSResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);

        // Returns the trimmed trace number, or null when it is blank; no fallback to the
        // Additional field exists for an already normalized response.
        return Normalize(response.ResNumberOrTraceNumber);
    }

    /// <summary>
    /// Extracts the sequence number from raw Pasargad JSON.
    /// </summary>
    public static string? ExtractSequenceNumber(
        PasargadJsonResponse response)
    {
        ArgumentNullException.ThrowIfNull(response);

        // The top-level Trace wins; the Additional field is consulted only when Trace is null or
        // blank.
        var trace = Normalize(response.Trace);

        if (!string.IsNullOrWhiteSpace(trace))
        {
            return trace;
        }

        return ExtractAdditionalValue(
            response.Additional,
            "sequence_number");
    }

    /// <summary>
    /// Extracts a value from Pasargad Additional field.
    /// Format:
    /// key=value;key2=value2
    /// </summary>
    public static string? ExtractAdditionalValue(string? additional, string key)
    {
        // A blank key returns null rather than matching a blank entry.
        if (string.IsNullOrWhiteSpace(additional) || string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        // Only ';' separates entries here, so a value may contain commas, for example
        // "amount=12,000".
        var parts = additional.Split(
            ';',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        foreach (var part in parts)
        {
            // The limit of 2 splits at the first '=' only, so "ref=a=b" yields key "ref" and value
            // "a=b". An entry without '=' is skipped.
            var pair = part.Split(
                '=',
                2,
                StringSplitOptions.TrimEntries);

            if (pair.Length != 2)
            {
                continue;
            }

            // Keys compare case-insensitively, and the first matching entry wins. For example,
            // "Terminal=7; sequence_number=0042" with key "SEQUENCE_NUMBER" returns "0042", and
            // "sequence_number=" returns null.
            if (string.Equals(pair[0], key, StringComparison.OrdinalIgnoreCase))
            {
                return string.IsNullOrWhiteSpace(pair[1])
                    ? null
                    : pair[1];
            }
        }

        return null;
    }

    #endregion

    #region Private Helpers

    /// <summary>
    /// Returns null instead of throwing when the amount is blank or unparseable, so a bad amount
    /// never fails the whole response.
    /// </summary>
    private static decimal? ParseAmount(string? amount)
    {
        if (string.IsNullOrWhiteSpace(amount))
        {
            return null;
        }

        // Commas are stripped and the invariant culture is used, so "12,000" becomes 12000 and
        // "1500.50" becomes 1500.50 whatever the machine culture is.
        if (decimal.TryParse(
            amount.Trim().Replace(",", string.Empty, StringComparison.Ordinal),
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,
            out var parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Collapses blank strings to null so optional fields in POSResponse are either null or trimmed
    /// text, never whitespace.
    /// </summary>
    private static string? Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Trim();
    }

    /// <summary>
    /// Returns everything after the first space of the trimmed value, so "D T" gives "T". A value
    /// without a space has no time part and returns null.
    /// </summary>
    private static string? ExtractTime(string? transactionDateTime)
    {
        if (string.IsNullOrWhiteSpace(transactionDateTime))
        {
            return null;
        }

        var value = transactionDateTime.Trim();

        var separatorIndex = value.IndexOf(' ', StringComparison.Ordinal);

        // Because the value was already trimmed it cannot end in a space, so this length check
        // only guards against an index past the end.
        if (separatorIndex < 0 || separatorIndex + 1 >= value.Length)
        {
            return null;
        }

        return value[(separatorIndex + 1)..].Trim();
    }

    /// <summary>
    /// Returns the text before the first space, so "D T" gives "D". Without a space the whole
    /// trimmed value is treated as the date.
    /// </summary>
    private static string? ExtractDate(string? transactionDateTime)
    {
        if (string.IsNullOrWhiteSpace(transactionDateTime))
        {
            return null;
        }

        var value = transactionDateTime.Trim();

        var separatorIndex = value.IndexOf(' ', StringComparison.Ordinal);

        if (separatorIndex < 0)
        {
            return value;
        }

        return value[..separatorIndex].Trim();
    }

    #endregion

    #region Inquiry Parser

    /// <summary>
    /// Parses key=value pairs from the Pasargad Additional field.
    /// </summary>
    private static Dictionary<string, string> ParseAdditionalFields(string? additional)
    {
        // Keys are matched case-insensitively, and a repeated key later in the string overwrites
        // the earlier value.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        if (string.IsNullOrWhiteSpace(additional))
        {
            return result;
        }

        // Splits on both ',' and ';', while ExtractAdditionalValue splits only on ';'. A fragment
        // without '=' is joined back with a comma onto the previous value, so "amount=12,000"
        // keeps "12,000", and "a=1,b=2" gives two keys here but one key "a" with value "1,b=2" there.
        var parts = additional.Split(
            new[] { ',', ';' },
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Tracks the last accepted key so comma fragments can be glued back onto its value.
        // Fragments that appear before any key are dropped.
        string? lastKey = null;

        foreach (var part in parts)
        {
            var pair = part.Split('=', 2, StringSplitOptions.TrimEntries);

            if (pair.Length != 2)
            {
                if (lastKey is not null)
                {
                    result[lastKey] += "," + part;
                }

                continue;
            }

            // Entries such as "=5" are skipped and do not become lastKey, so a following fragment
            // attaches to the previous valid key.
            if (string.IsNullOrWhiteSpace(pair[0]))
            {
                continue;
            }

            result[pair[0]] = pair[1];
            lastKey = pair[0];
        }

        return result;
    }

    /// <summary>
    /// Applies the fields of the Additional block of an inquiry response
    /// onto the normalized response.
    /// </summary>
    private static void ApplyInquiryAdditionalResult(
        Valtetec.Kiosk.Common.Contracts.Payment.Models.POSResponse response,
        PasargadJsonResponse jsonResponse)
    {
        // Only pairs parsed from Additional can change the response; an empty or blank Additional
        // leaves the ParseJson result untouched.
        var additional = ParseAdditionalFields(jsonResponse.Additional);
        if (additional.Count == 0)
        {
            return;
        }

        // Inner response code overrides the outer one
        if (additional.TryGetValue("response_code", out var innerCode) &&
            int.TryParse(
                innerCode,
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out var parsedCode))
        {
            // An unparseable inner code is ignored and the outer code stays. When it does parse,
            // the English text always comes from the translator, even if the device sent Msg, and
            // the Persian text prefers a non-blank "status" value.
            response.ResponseCode = parsedCode;

            var messages = PasargadErrorTranslator.GetMessage(parsedCode);

            response.ResponseEnglish = messages.English;

            response.ResponsePersian =
                additional.TryGetValue("status", out var status) && !string.IsNullOrWhiteSpace(status)
                    ? status
                    : messages.Persian;
        }

        // Amount
        if (additional.TryGetValue("amount", out var amount))
        {
            // Unlike the fields below, a present but blank or unparseable "amount" still
            // overwrites the price, setting both Price and AffectedPrice to null.
            response.Price = ParseAmount(amount);
            response.AffectedPrice = response.Price;
        }

        // Reference number (RRN)
        if (additional.TryGetValue("reference", out var reference) && !string.IsNullOrWhiteSpace(reference))
        {
            response.RefNumberOrRRN = reference;
        }

        // Sequence number (trace number)
        if (additional.TryGetValue("sequence_number", out var sequenceNumber) && !string.IsNullOrWhiteSpace(sequenceNumber))
        {
            response.ResNumberOrTraceNumber = sequenceNumber;
        }

        // Terminal ID
        if (additional.TryGetValue("terminal", out var terminal) && !string.IsNullOrWhiteSpace(terminal))
        {
            response.TerminalID = terminal;
        }

        // Masked card number
        if (additional.TryGetValue("card_number", out var cardNumber) && !string.IsNullOrWhiteSpace(cardNumber))
        {
            response.CardNumber = cardNumber;
        }

        // Date and time
        if (additional.TryGetValue("datetime", out var datetime) && !string.IsNullOrWhiteSpace(datetime))
        {
            // The three date fields are replaced together from the same value, using the same
            // first-space split as ParseJson.
            response.DateTimeJalali = datetime;
            response.DateJalai = ExtractDate(datetime);
            response.Time = ExtractTime(datetime);
        }
    }

    /// <summary>
    /// Parses a Pasargad inquiry response frame.
    /// </summary>
    public static POSResponse ParseInquiryResponseFrame(byte[] frameBytes)
    {
        ArgumentNullException.ThrowIfNull(frameBytes);

        try
        {
            // The frame's JSON is parsed twice: first into the raw model whose Additional text
            // drives the overrides, then into the normalized response they are applied to.
            PasargadFrame frame = PasargadFrame.ParseResponseFrame(frameBytes);
            PasargadJsonResponse jsonResponse = ParseJsonResponse(frame.JsonMessage);
            // ParseJson still requires a valid top-level RespCode, so an inquiry reply that
            // carries its code only inside Additional fails here before any override is applied.
            POSResponse response = ParseJson(frame.JsonMessage);

            // Must run after ParseJson, because it overwrites selected fields of the response that
            // ParseJson built.
            ApplyInquiryAdditionalResult(response, jsonResponse);

            return response;
        }
        catch (PasargadProtocolException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.ResponseParseFailed,
                "Failed to parse Pasargad inquiry response frame.",
                ex);
        }
    }

    #endregion
}
