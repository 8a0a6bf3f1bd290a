using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Parsian.Internals;

/// <summary>
/// Builds request packets as ASCII length-prefixed TLV text encoded in Windows-1256.
/// </summary>
internal static class ParsianProtocol
{
    private const string TagRequest = "RQ";
    private const string TagProcessCode = "PR";
    private const string TagAmount = "AM";
    private const string TagCurrency = "CU";
    private const string TagAdditionalData = "AD";
    private const string TagPrintData = "PD";
    private const string TagGetLastTransaction = "LT";
    private const string TagReversal = "GR";

    private const string CurrencyRial = "364";
    private const string SaleProcessCode = "000000";

    private static readonly Encoding Windows1256Encoding;

    /// <summary>
    /// The code-pages provider must be registered before code page 1256 can be fetched on .NET;
    /// without it GetEncoding throws.
    /// </summary>
    static ParsianProtocol()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Windows1256Encoding = Encoding.GetEncoding(1256);
    }

    /// <summary>
    /// Any failure other than a ParsianProtocolException is wrapped as InvalidRequest, so callers
    /// only need to handle one exception type.
    /// </summary>
    public static byte[] BuildSaleRequest(POSRequest request, POSConfigurations config)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(config);

        try
        {
            // Configuration is checked before amounts so that an unsupported mode is reported even
            // when the amounts are also bad.
            EnsureSupportedSaleConfiguration(config);

            // The AM tag carries the sum of all items; with amounts "1000" and "2500" it sends
            // AM0043500.
            var totalAmount = CalculateTotalAmount(request);

            var tags = new List<KeyValuePair<string, string>>
            {
                new(TagProcessCode, SaleProcessCode),
                new(TagAmount, totalAmount.ToString(CultureInfo.InvariantCulture)),
                new(TagCurrency, CurrencyRial)
            };

            AddOptionalIdentifier(tags, request);
            AddMultiAccountTagsIfNeeded(tags, request, config);
            // PD must come last in the tag list so print data is requested after the sale tags.
            tags.Add(new KeyValuePair<string, string>(TagPrintData, "1"));

            return BuildPacket(tags);
        }
        catch (ParsianProtocolException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new ParsianProtocolException(ParsianProtocolFailure.InvalidRequest, "Failed to build Parsian sale request.", exception);
        }
    }


    /// <summary>
    /// An empty array means "send nothing and just close"; callers must not treat a zero-length
    /// result as an error.
    /// </summary>
    public static byte[] BuildFinalizeRequest(string? referenceNumber, bool isSuccess)
    {
        // Parsian POS does not have a confirmed final acknowledgement packet tag.
        // A normal confirm must send no TCP bytes and simply close the connection after parsing the sale response.
        if (isSuccess)
        {
            return Array.Empty<byte>();
        }

        // On sale failure, send a fresh reversal request. Do not reuse/resend the original sale tags.
        // PD=1 requests the returned display/print data.
        return BuildPacket(new List<KeyValuePair<string, string>>
        {
            new(TagReversal, "1"),
            new(TagPrintData, "1")
        });
    }

    /// <summary>
    /// The request argument is only null-checked; the inquiry packet is always the same fixed LT
    /// query.
    /// </summary>
    public static byte[] BuildInquiryRequest(InquiryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        return BuildPacket(new List<KeyValuePair<string, string>>
        {
            new(TagGetLastTransaction, "GetLastTrxnInfo"),
            new(TagPrintData, "1")
        });
    }

    public static byte[] BuildDisposeRequest()
    {
        // Parsian does not expose a vendor-confirmed dispose/close packet.
        // The safest behavior is to close the stream/socket only and send no bytes.
        return Array.Empty<byte>();
    }

    /// <summary>
    /// Only OneStepImmediateCapture, None or TreasuryIdentifier identifiers and SingleAccount or MultiAccountByIndex
    /// routing pass; everything else throws before any packet is built.
    /// </summary>
    private static void EnsureSupportedSaleConfiguration(POSConfigurations config)
    {
        if (config.CaptureMode is not PaymentCaptureMode.OneStepImmediateCapture)
        {
            throw new ParsianProtocolException(ParsianProtocolFailure.UnsupportedPaymentMode,
                "Parsian DLL evidence only confirms one-step sale behavior. Two-step Parsian payment is not implemented yet.");
        }

        if (config.IdentifierMode is not (PaymentIdentifierMode.None or PaymentIdentifierMode.TreasuryIdentifier))
        {
            throw new ParsianProtocolException(ParsianProtocolFailure.UnsupportedIdentifierMode,
                $"Unsupported Parsian identifier mode: {config.IdentifierMode}.");
        }

        if (config.AccountRoutingMode is not (AccountRoutingMode.SingleAccount or AccountRoutingMode.MultiAccountByIndex))
        {
            throw new ParsianProtocolException(ParsianProtocolFailure.UnsupportedAccountRoutingMode,
                $"Unsupported Parsian account routing mode: {config.AccountRoutingMode}.");
        }
    }

    /// <summary>
    /// Only the first purchase identifier is sent, trimmed; a null, empty or whitespace first entry
    /// sends no AD tag.
    /// </summary>
    private static void AddOptionalIdentifier(List<KeyValuePair<string, string>> tags, POSRequest request)
    {
        var firstIdentifier = request.PurchaseIDs?.FirstOrDefault();
        if (string.IsNullOrWhiteSpace(firstIdentifier))
        {
            return;
        }

        // This is the most conservative available mapping based on the provided Parsian context.
        // A separate evidence point indicates AD exists, but this context did not clearly show
        // whether AD is used for PurchaseID or BillingID. Do not add a second ambiguous billing field.
        tags.Add(new KeyValuePair<string, string>(TagAdditionalData, firstIdentifier.Trim()));
    }

    /// <summary>
    /// Requires equal non-null Amounts and AccountIDs lists holding 1 to 10 items, matching
    /// MaxAccountItems.
    /// </summary>
    private static void AddMultiAccountTagsIfNeeded(List<KeyValuePair<string, string>> tags, POSRequest request, POSConfigurations config)
    {
        if (config.AccountRoutingMode is not AccountRoutingMode.MultiAccountByIndex)
        {
            return;
        }

        var amounts = request.Amounts;
        var accountIds = request.AccountIDs;

        if (amounts is null || accountIds is null)
        {
            throw new ParsianProtocolException(ParsianProtocolFailure.InvalidRequest,
                "Parsian multi-account payment requires both Amounts and AccountIDs.");
        }

        if (amounts.Count != accountIds.Count)
        {
            throw new ParsianProtocolException(ParsianProtocolFailure.InvalidRequest,
                "Parsian multi-account payment requires equal Amounts and AccountIDs counts.");
        }

        if (amounts.Count is > 10 or 0)
        {
            throw new ParsianProtocolException(ParsianProtocolFailure.InvalidRequest,
                "Parsian multi-account payment supports between 1 and 10 account items.");
        }

        for (var i = 0; i < amounts.Count; i++)
        {
            // Tags are numbered 1 to 9 and the tenth item uses 0, so ten items give A1/I1 through
            // A9/I9 and then A0/I0.
            var tagIndex = i == 9 ? "0" : (i + 1).ToString(CultureInfo.InvariantCulture);
            var amount = NormalizeAmount(amounts[i]);
            var account = NormalizeRequired(accountIds[i], $"AccountIDs[{i}]");

            tags.Add(new KeyValuePair<string, string>($"A{tagIndex}", amount.ToString(CultureInfo.InvariantCulture)));
            tags.Add(new KeyValuePair<string, string>($"I{tagIndex}", account));
        }
    }

    /// <summary>
    /// Inner length has three digits and outer length four; a tag payload over 999 characters would
    /// overflow the "000" field.
    /// </summary>
    private static byte[] BuildPacket(IReadOnlyList<KeyValuePair<string, string>> tags)
    {
        var tagPayload = BuildTagPayload(tags);
        // For payload "PR006000000", 11 characters, this gives "RQ011PR006000000", and the next statement
        // prefixes "0016".
        var packetWithoutOuterLength = TagRequest + tagPayload.Length.ToString("000", CultureInfo.InvariantCulture) + tagPayload;
        // Lengths are counted in characters before encoding; Windows-1256 is single-byte, so they
        // also equal byte counts.
        var packetWithOuterLength = packetWithoutOuterLength.Length.ToString("0000", CultureInfo.InvariantCulture) + packetWithoutOuterLength;

        // CP1256 is required for Persian TLV values. UTF-8 would distort non-ASCII metadata.
        return Windows1256Encoding.GetBytes(packetWithOuterLength);
    }

    private static string BuildTagPayload(IReadOnlyList<KeyValuePair<string, string>> tags)
    {
        var builder = new StringBuilder();
        foreach (var tag in tags)
        {
            AppendTlv(builder, tag.Key, tag.Value);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Skipping blank values means a tag with nothing to send is left out entirely rather than sent
    /// with length 000.
    /// </summary>
    private static void AppendTlv(StringBuilder builder, string tag, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // Tags are left-padded to 2 characters; empty values are not sent.
        var normalizedTag = tag.PadLeft(2, ' ');
        var normalizedValue = value.Trim();
        builder.Append(normalizedTag);
        // The value length is always three digits, so values over 999 characters produce a
        // malformed field.
        builder.Append(normalizedValue.Length.ToString("000", CultureInfo.InvariantCulture));
        builder.Append(normalizedValue);
    }

    /// <summary>
    /// Totals are summed in a long without checked arithmetic, so extremely large amounts could
    /// wrap.
    /// </summary>
    private static long CalculateTotalAmount(POSRequest request)
    {
        if (request.Amounts is null || request.Amounts.Count == 0)
        {
            throw new ParsianProtocolException(ParsianProtocolFailure.InvalidAmount,
                "Parsian sale requires at least one amount.");
        }

        long total = 0;
        foreach (var amount in request.Amounts)
        {
            total += NormalizeAmount(amount);
        }

        if (total <= 0)
        {
            throw new ParsianProtocolException(ParsianProtocolFailure.InvalidAmount,
                "Parsian sale amount must be greater than zero.");
        }

        return total;
    }

    /// <summary>
    /// NumberStyles.None rejects signs, separators, decimals and inner spaces; after trimming,
    /// "1,000" or "-5" fails as InvalidAmount.
    /// </summary>
    private static long NormalizeAmount(string amount)
    {
        if (!long.TryParse(NormalizeRequired(amount, "Amount"), NumberStyles.None, CultureInfo.InvariantCulture, out var parsedAmount))
        {
            throw new ParsianProtocolException(ParsianProtocolFailure.InvalidAmount,
                $"Invalid Parsian amount value: '{amount}'.");
        }

        if (parsedAmount <= 0)
        {
            throw new ParsianProtocolException(ParsianProtocolFailure.InvalidAmount,
                "Parsian amount must be greater than zero.");
        }

        return parsedAmount;
    }

    /// <summary>
    /// Returns the trimmed value; blank input throws InvalidRequest with the field name in
    /// the message.
    /// </summary>
    private static string NormalizeRequired(string value, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ParsianProtocolException(ParsianProtocolFailure.InvalidRequest,
                $"{fieldName} is required for Parsian request.");
        }

        return value.Trim();
    }
}
