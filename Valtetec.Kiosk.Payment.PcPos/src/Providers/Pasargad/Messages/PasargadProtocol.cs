/*
 * Turns kiosk payment requests into complete Pasargad request frames. The public builders (sale,
 * inquiry, two-stage completion and cancel-previous) validate their input and pick a TransType and
 * an Additional string. All of them then go through the private BuildRequestFrame, which fills a
 * PasargadJsonRequest, serialises it and hands the JSON to PasargadFrame.BuildRequestFrame for the
 * length prefix, header and MAC. The only shared state is the static request counter behind
 * CreateRequestNumber, which is updated through Interlocked.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Pasargad.Messages;

/// <summary>
/// Pasargad DPG v1 message layer.
///
/// Transport frame:
///
/// len(4, big-endian) 0x02 0xF9 0x45 0x70 0x33 0x00 ... {json} MAC(20)
/// </summary>
public static class PasargadProtocol
{
    /// <summary>
    /// Seeded one below 1000 so the first Interlocked.Increment yields 1000, the first four-digit
    /// request number.
    /// </summary>
    private static int _requestSequence = 999;

    /// <summary>
    /// Compact output matters because the UTF-8 byte count of this exact JSON becomes the frame's
    /// length prefix.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false
    };

    /// <summary>
    /// The amount is the sum of all request.Amounts, and TransType and Additional follow from the
    /// capture, identifier and routing modes. The request number is LocalTransactionId when that is
    /// 1 to 4 digits, and otherwise the next counter value.
    /// </summary>
    public static byte[] BuildSaleRequest(
        POSRequest request,
        POSConfigurations config)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(config);

        try
        {
            // Validation and resolution run before CreateRequestNumber is evaluated, so a sale
            // rejected here does not consume a counter value.
            long amount = ReadTotalAmount(request);
            string transType = ResolveSaleTransactionType(config);
            string additional = BuildSaleAdditional(request, config);

            return BuildRequestFrame(
                CreateRequestNumber(request.LocalTransactionId),
                amount,
                transType,
                additional);
        }
        catch (PasargadProtocolException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.PacketBuildFailed,
                "Failed to build Pasargad sale request.",
                ex);
        }
    }

    public static byte[] BuildInquiryRequest(InquiryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        try
        {
            // A trace/sequence number takes priority when both keys are set. Either way Amt is 0
            // and the key goes in Additional, e.g. TraceNumber " 123 " gives sequence_number=123;.
            if (!string.IsNullOrWhiteSpace(request.TraceNumber))
            {
                return BuildRequestFrame(
                    CreateRequestNumber(),
                    amount: 0,
                    transType: PasargadTransactionTypes.InquiryByTraceRequest,
                    additional: $"sequence_number={request.TraceNumber.Trim()};");
            }

            if (string.IsNullOrWhiteSpace(request.RefNumberOrRRN))
            {
                throw new PasargadProtocolException(
                    PasargadProtocolFailure.InvalidRequest,
                    "Pasargad inquiry requires RRN or trace/sequence number.");
            }

            return BuildRequestFrame(
                CreateRequestNumber(),
                amount: 0,
                transType: PasargadTransactionTypes.InquiryByRrnRequest,
                additional: $"rrn={request.RefNumberOrRRN.Trim()};");
        }
        catch (PasargadProtocolException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.PacketBuildFailed,
                "Failed to build Pasargad inquiry request.",
                ex);
        }
    }

    /// <summary>
    /// Confirms (confirm = true) or corrects a two-stage purchase identified by its sequence
    /// number. Unlike the sale and inquiry builders, this method does not rewrap other exceptions
    /// as PacketBuildFailed.
    /// </summary>
    public static byte[] BuildTwoStageCompletionRequest(
        long amount,
        string sequenceNumber,
        bool confirm,
        string? requestNumber = null)
    {
        if (amount <= 0)
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidAmount,
                "Pasargad two-stage completion amount must be greater than zero.");
        }

        if (string.IsNullOrWhiteSpace(sequenceNumber))
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidRequest,
                "Pasargad two-stage confirm/reverse requires sequence_number.");
        }

        string transType = confirm ? PasargadTransactionTypes.TwoStageConfirmRequest : PasargadTransactionTypes.TwoStageCorrectionRequest;

        return BuildRequestFrame(
            CreateRequestNumber(requestNumber),
            amount,
            transType,
            $"sequence_number={sequenceNumber.Trim()};");
    }

    /// <summary>
    /// Sends CancelPreviousRequest with amount 0 and an empty Additional; besides the request
    /// number it names no transaction.
    /// </summary>
    public static byte[] BuildCancelPreviousRequest(string? requestNumber = null)
    {
        return BuildRequestFrame(
            CreateRequestNumber(requestNumber),
            amount: 0,
            transType: PasargadTransactionTypes.CancelPreviousRequest,
            additional: string.Empty);
    }

    /// <summary>
    /// Entry point for callers that fill PasargadJsonRequest themselves; Additional and Msg keep
    /// their empty defaults unless set.
    /// </summary>
    public static byte[] BuildRequestFrame(PasargadJsonRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        string json = JsonSerializer.Serialize(request, JsonOptions);

        return PasargadFrame.BuildRequestFrame(json);
    }

    private static byte[] BuildRequestFrame(
        string reqNo,
        long amount,
        string transType,
        string additional)
    {
        // LocalDateTime comes from the machine's local clock, formatted as 14 digits in
        // yyyyMMddHHmmss order.
        var request = new PasargadJsonRequest
        {
            ReqNo = reqNo,
            Amt = amount.ToString(CultureInfo.InvariantCulture),
            LocalDateTime = DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
            TransType = transType,
            Additional = additional,
            Msg = Array.Empty<string>()
        };

        return BuildRequestFrame(request);
    }

    /// <summary>
    /// An unknown capture mode throws UnsupportedPaymentMode instead of falling back to a one-step
    /// purchase.
    /// </summary>
    private static string ResolveSaleTransactionType(POSConfigurations config)
    {
        return config.CaptureMode switch
        {
            PaymentCaptureMode.OneStepImmediateCapture =>
                ResolveOneStepSaleTransactionType(config),

            PaymentCaptureMode.TwoStepAutoConfirm or
            PaymentCaptureMode.TwoStepExplicitConfirm =>
                ResolveTwoStepSaleTransactionType(config),

            _ =>
                throw new PasargadProtocolException(
                    PasargadProtocolFailure.UnsupportedPaymentMode,
                    $"Unsupported Pasargad capture mode: {config.CaptureMode}.")
        };
    }

    private static string ResolveOneStepSaleTransactionType(POSConfigurations config)
    {
        // The treasury identifier takes precedence: when it is set, the account routing mode is
        // not consulted at all.
        if (config.IdentifierMode == PaymentIdentifierMode.TreasuryIdentifier)
        {
            return PasargadTransactionTypes.IdentifierPurchaseRequest;
        }

        return config.AccountRoutingMode switch
        {
            AccountRoutingMode.SingleAccount =>
                PasargadTransactionTypes.PurchaseRequest,

            AccountRoutingMode.MultiAccountByIban =>
                PasargadTransactionTypes.SplitPurchaseRequest,

            _ =>
                throw new PasargadProtocolException(
                    PasargadProtocolFailure.UnsupportedPaymentMode,
                    $"Unsupported Pasargad one-step account routing mode: {config.AccountRoutingMode}.")
        };
    }

    /// <summary>
    /// Two-stage sales accept only no identifier with a single account; every other combination is
    /// refused with UnsupportedPaymentMode.
    /// </summary>
    private static string ResolveTwoStepSaleTransactionType(POSConfigurations config)
    {
        if (config.IdentifierMode != PaymentIdentifierMode.None)
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.UnsupportedPaymentMode,
                "Pasargad v2 two-stage identifier purchase is not documented.");
        }

        if (config.AccountRoutingMode != AccountRoutingMode.SingleAccount)
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.UnsupportedPaymentMode,
                "Pasargad v2 two-stage split/multi-account purchase is not documented.");
        }

        return PasargadTransactionTypes.TwoStagePurchaseRequest;
    }

    private static string BuildSaleAdditional(
        POSRequest request,
        POSConfigurations config)
    {
        // Two-stage sales send an empty Additional. By the time this runs,
        // ResolveTwoStepSaleTransactionType has already rejected the two-stage combinations that
        // would need routing data.
        if (config.CaptureMode is
            PaymentCaptureMode.TwoStepAutoConfirm or
            PaymentCaptureMode.TwoStepExplicitConfirm)
        {
            return string.Empty;
        }

        if (config.IdentifierMode == PaymentIdentifierMode.TreasuryIdentifier)
        {
            return BuildIdentifierAdditional(request);
        }

        return config.AccountRoutingMode switch
        {
            AccountRoutingMode.SingleAccount =>
                string.Empty,

            AccountRoutingMode.MultiAccountByIban =>
                BuildIbanSplitAdditional(request),

            _ =>
                throw new PasargadProtocolException(
                    PasargadProtocolFailure.UnsupportedPaymentMode,
                    $"Unsupported Pasargad account routing mode: {config.AccountRoutingMode}.")
        };
    }

    /// <summary>
    /// Only the first PurchaseIDs entry is used. A null list, an empty list or a blank first entry
    /// all throw. For example, [" 77 ", "88"] gives InvoiceNumber=77;.
    /// </summary>
    private static string BuildIdentifierAdditional(POSRequest request)
    {
        string? identifier =
            request.PurchaseIDs?.FirstOrDefault();

        if (string.IsNullOrWhiteSpace(identifier))
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidRequest,
                "Pasargad identifier purchase requires PurchaseIDs[0].");
        }

        return $"InvoiceNumber={identifier.Trim()};";
    }

    /// <summary>
    /// Pairs Shabas[i] with Amounts[i] by position and emits one iban=...,amount=...; segment per
    /// pair, joined with no separator.
    /// </summary>
    private static string BuildIbanSplitAdditional(POSRequest request)
    {
        if (request.Shabas is not { Count: > 0 })
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidRequest,
                "Pasargad split purchase requires Shabas.");
        }

        if (request.Amounts is not { Count: > 0 })
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidRequest,
                "Pasargad split purchase requires Amounts.");
        }

        if (request.Shabas.Count != request.Amounts.Count)
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidRequest,
                "Pasargad split purchase requires Shabas count to match Amounts count.");
        }

        var parts =
            new List<string>(request.Shabas.Count);

        for (int i = 0; i < request.Shabas.Count; i++)
        {
            string shaba =
                request.Shabas[i];

            // The amount at index i is parsed before the IBAN is checked, so a row with both
            // faults reports the amount error.
            long amount =
                ReadAmount(request.Amounts[i]);

            if (string.IsNullOrWhiteSpace(shaba))
            {
                throw new PasargadProtocolException(
                    PasargadProtocolFailure.InvalidRequest,
                    $"Pasargad split purchase has empty IBAN at index {i}.");
            }

            // For example, Shabas ["A", "B"] with Amounts ["1,000", "2500"] gives
            // iban=A,amount=1000;iban=B,amount=2500;.
            parts.Add($"iban={shaba.Trim()},amount={amount};");
        }

        return string.Concat(parts);
    }

    /// <summary>
    /// Sums every Amounts entry, so in a split purchase Amt equals the total of the per-IBAN
    /// amounts: ["1,000", "2500"] gives 3500. Entries that are all zero parse but sum to 0 and are
    /// rejected.
    /// </summary>
    private static long ReadTotalAmount(POSRequest request)
    {
        if (request.Amounts is not { Count: > 0 })
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidAmount,
                "Pasargad sale requires at least one amount.");
        }

        long total = 0;

        foreach (string amountText in request.Amounts)
        {
            total += ReadAmount(amountText);
        }

        if (total <= 0)
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidAmount,
                "Pasargad sale amount must be greater than zero.");
        }

        return total;
    }

    /// <summary>
    /// The text is trimmed and its commas removed, then NumberStyles.None accepts plain digits
    /// only, with no sign, inner spaces or decimal point. "1,250,000" becomes 1250000, while "12.5"
    /// and "-3" throw InvalidAmount.
    /// </summary>
    private static long ReadAmount(string amountText)
    {
        if (string.IsNullOrWhiteSpace(amountText))
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidAmount,
                "Pasargad amount cannot be empty.");
        }

        string normalized =
            amountText
                .Trim()
                .Replace(",", string.Empty, StringComparison.Ordinal);

        if (!long.TryParse(
                normalized,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out long amount) || amount < 0)
        {
            throw new PasargadProtocolException(
                PasargadProtocolFailure.InvalidAmount,
                $"Invalid Pasargad amount: {amountText}.");
        }

        return amount;
    }

    /// <summary>
    /// A preferred number is used verbatim when, after trimming, it is 1 to 4 digit characters
    /// ("42" stays "42" and is not padded). Null, blank or longer values fall back to the counter.
    /// </summary>
    private static string CreateRequestNumber(string? preferred = null)
    {
        if (!string.IsNullOrWhiteSpace(preferred))
        {
            string candidate = preferred.Trim();

            if (candidate.All(char.IsDigit) &&
                candidate.Length is > 0 and <= 4)
            {
                return candidate;
            }
        }

        int next = Interlocked.Increment(ref _requestSequence);

        // Wrap-around: when an increment returns 10000, the counter is reset to 1000 and
        // incremented again, so the number after 9999 is 1001.
        if (next > 9999)
        {
            Interlocked.Exchange(ref _requestSequence, 1000);
            next = Interlocked.Increment(ref _requestSequence);
        }

        // Counter values never fall below 1000, so the 0000 pattern always renders exactly four
        // digits.
        return next.ToString("0000", CultureInfo.InvariantCulture);
    }
}
