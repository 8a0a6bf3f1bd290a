/*
 * Unit checks of the payment rules with no device or network. Validation is checked by bending a
 * minimal sale one rule at a time, and result interpretation by pairing response codes with
 * capture modes. Each bank's parser is fed frames assembled in the test from hex, ASCII or tag
 * strings, and the tests assert both the fields read and the failure kind for broken frames.
 */
using System.Text;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Common.Contracts.POS.Enums;
using Valtetec.Kiosk.Payment.PcPos.Providers.Mellat.Internals;
using Valtetec.Kiosk.Payment.PcPos.Providers.Parsian.Internals;
using Valtetec.Kiosk.Payment.PcPos.Providers.Pasargad.Messages;
using Valtetec.Kiosk.Payment.PcPos.Providers.Saman;
using Valtetec.Kiosk.Payment.PcPos.Providers.Saman.Internals;
using Valtetec.Kiosk.Payment.Services.Results;
using Valtetec.Kiosk.Payment.Services.Validation;

namespace Valtetec.Kiosk.Tests.Payment;

/// <summary>The rules the terminal jobs rest on: validation, result interpretation and each protocol's response parser.</summary>
public sealed class PaymentRulesTests
{
    /// <summary>
    /// A minimal sale: the given amount strings and a fixed local transaction id, with every other
    /// field at its default.
    /// </summary>
    private static POSRequest Request(params string[] amounts) => new() { Amounts = [.. amounts], LocalTransactionId = "T1" };

    [Fact]
    public void Validator_passes_a_sale_with_default_settings_and_sums_it()
    {
        // The default POSConfigurations accepts a single-amount sale, and TotalAmount is the sum
        // of the amounts, here just 15000.
        var result = PosRequestValidator.ValidateSale(Request("15000"), new POSConfigurations());

        Assert.True(result.IsValid);
        Assert.Equal(15000, result.TotalAmount);
    }

    /// <summary>
    /// Each rule bends one thing away from the passing sale, either in the configuration or in the
    /// request. The check only needs the expected code to be among the errors, so other errors may
    /// appear too.
    /// </summary>
    [Theory]
    [InlineData("port", "PAYMENT_POS_PORT_INVALID")]
    [InlineData("notInteger", "PAYMENT_AMOUNT_INVALID")]
    [InlineData("noAmount", "PAYMENT_AMOUNT_REQUIRED")]
    [InlineData("barcode", "PAYMENT_BARCODE_NOT_SUPPORTED")]
    [InlineData("twoStepNoTimeout", "PAYMENT_CONFIRMATION_TIMEOUT_REQUIRED")]
    [InlineData("autoConfirmFlag", "PAYMENT_AUTO_CONFIRM_FLAG_REQUIRED")]
    [InlineData("captureUnknown", "PAYMENT_CAPTURE_MODE_INVALID")]
    [InlineData("idNotExpected", "PAYMENT_IDENTIFIER_NOT_EXPECTED")]
    [InlineData("treasuryShortId", "PAYMENT_IDENTIFIER_INVALID")]
    [InlineData("singleAccountTwoAmounts", "PAYMENT_SINGLE_ACCOUNT_REQUIRES_SINGLE_AMOUNT")]
    [InlineData("byIndexUnsupported", "PAYMENT_MULTI_ACCOUNT_NOT_SUPPORTED")]
    [InlineData("byIndexMissingAccounts", "PAYMENT_ACCOUNT_ID_COUNT_MISMATCH")]
    [InlineData("percentage", "PAYMENT_PERCENTAGE_APPORTIONMENT_NOT_MODELED")]
    public void Validator_rejects(string rule, string expectedCode)
    {
        var request = Request("15000");
        // These are the configuration-side breaks. Rules not listed keep the default configuration
        // and break the request instead.
        POSConfigurations config = rule switch
        {
            "port" => new() { Port = 0 },
            "twoStepNoTimeout" => new() { CaptureMode = PaymentCaptureMode.TwoStepExplicitConfirm },
            "autoConfirmFlag" => new() { CaptureMode = PaymentCaptureMode.TwoStepAutoConfirm, ConfirmationTimeoutSeconds = 30 },
            "captureUnknown" => new() { CaptureMode = PaymentCaptureMode.Unknown },
            "treasuryShortId" => new() { IdentifierMode = PaymentIdentifierMode.TreasuryIdentifier },
            "byIndexUnsupported" => new() { AccountRoutingMode = AccountRoutingMode.MultiAccountByIndex },
            "byIndexMissingAccounts" => new() { AccountRoutingMode = AccountRoutingMode.MultiAccountByIndex, SupportsMultiAccount = true },
            "percentage" => new() { AccountRoutingMode = AccountRoutingMode.PercentageApportionment, SupportsMultiAccount = true },
            _ => new(),
        };
        // These are the request-side breaks: a decimal amount, a blank amount, a barcode, a
        // purchase id under the default identifier mode, a five-character treasury id, and two
        // amounts under single-account routing.
        if (rule == "notInteger") request.Amounts = ["12.5"];
        if (rule == "noAmount") request.Amounts = [" "];
        if (rule == "barcode") request.Barcode = "123";
        if (rule is "idNotExpected" or "treasuryShortId") request.PurchaseIDs = ["12345"];
        if (rule == "singleAccountTwoAmounts") request.Amounts = ["100", "200"];

        var result = PosRequestValidator.ValidateSale(request, config);

        Assert.Contains(result.Errors, error => error.Code == expectedCode);
    }

    /// <summary>
    /// Columns are the response code and capture mode, then the expected status, finality and
    /// failure category. Code 0 is final only in one-step capture. The two-step modes leave it open
    /// for finalising, and an unknown mode leaves it open for inquiry. Code 99 is a timeout that
    /// needs an inquiry.
    /// </summary>
    [Theory]
    [InlineData(98, PaymentCaptureMode.OneStepImmediateCapture, "CancelledByUser", true, PaymentFailureCategory.UserCancelled)]
    [InlineData(0, PaymentCaptureMode.OneStepImmediateCapture, "Success", true, PaymentFailureCategory.None)]
    [InlineData(0, PaymentCaptureMode.TwoStepAutoConfirm, "ApprovedFinalizeRequiredAutoConfirm", false, PaymentFailureCategory.None)]
    [InlineData(0, PaymentCaptureMode.TwoStepExplicitConfirm, "ApprovedFinalizeRequiredExplicit", false, PaymentFailureCategory.None)]
    [InlineData(0, PaymentCaptureMode.Unknown, "UnknownCaptureMode", false, PaymentFailureCategory.Unknown)]
    [InlineData(51, PaymentCaptureMode.OneStepImmediateCapture, "Failed", true, PaymentFailureCategory.InsufficientFunds)]
    [InlineData(17, PaymentCaptureMode.OneStepImmediateCapture, "Cancelled", true, PaymentFailureCategory.CancelledByTerminal)]
    [InlineData(99, PaymentCaptureMode.OneStepImmediateCapture, "TimeoutInquiryRequired", false, PaymentFailureCategory.Timeout)]
    public void Interpreter_outcomes(int code, PaymentCaptureMode mode, string status, bool isFinal, PaymentFailureCategory category)
    {
        // SamanMetadata is passed as the provider metadata for every case.
        var result = PaymentResultInterpreter.InterpretSaleResult(
            new POSResponse { ResponseCode = code }, new POSConfigurations { CaptureMode = mode }, new SamanMetadata());

        Assert.Equal(status, result.Status);
        Assert.Equal(isFinal, result.IsFinal);
        Assert.Equal(category, result.FailureCategory);
        // Finalising is expected exactly for code 0 under either two-step mode. For 0 with
        // TwoStepAutoConfirm, for example, RequiresFinalize is true while IsFinal is false.
        Assert.Equal(mode is not PaymentCaptureMode.OneStepImmediateCapture and not PaymentCaptureMode.Unknown && code == 0, result.RequiresFinalize);
        // Inquiry is expected for code 99, or for an unknown capture mode whatever the code.
        Assert.Equal(code == 99 || mode == PaymentCaptureMode.Unknown, result.RequiresInquiry);
    }

    /// <summary>
    /// Hex of the ASCII bytes, used for fields the frame carries as text.
    /// </summary>
    private static string Ascii(string text) => Convert.ToHexString(Encoding.ASCII.GetBytes(text));

    [Fact]
    public void Saman_parser_reads_a_response_and_rejects_malformed_ones()
    {
        // Numeric fields are appended as plain digits and text fields go through Ascii. The
        // expected price of 15000 comes from the twelve-digit 000000015000.
        var fields = "000000015000" + "000042" + "155817" + "1213" + Ascii("123456789012") + Ascii("000123");
        // After the header and the field block come response code 00, terminal 12345678, and then
        // a four-digit length ahead of the 16-character card number.
        var good = SamanResponseParser.ParseResponse("0300103800000E800004" + fields + Ascii("00") + Ascii("12345678") + "0016" + Ascii("603799******1234"));

        Assert.Equal((0, 15000m, "123456789012", "000123", "12345678", "603799******1234", "1558"),
            (good.ResponseCode, good.Price, good.RefNumberOrRRN, good.ResNumberOrTraceNumber, good.TerminalID, good.CardNumber, good.Time));
        // No field 39 in the bitmap, a cut-off frame, and no 0300 header.
        foreach (var bad in new[] { "0300103800000C800000" + fields + Ascii("12345678"), "0300103800000E800000" + fields[..20], "0400103800000E8000000000" })
        {
            Assert.Equal(SamanProtocolFailure.ResponseParseFailed, Assert.Throws<SamanProtocolException>(() => SamanResponseParser.ParseResponse(bad)).Failure);
        }
    }

    [Fact]
    public void Parsian_parser_reads_a_response_and_rejects_one_without_rs()
    {
        const string tags = "RS00200RN012123456789012TR006000123TM00812345678PN016603799******1234AM00515000";
        // tags is 79 characters long, so the frame starts 0084RQ079. The four-digit prefix counts
        // RQ, its three-digit length and the tags. Each tag is two letters, a three-digit length
        // and then the value; for example, AM00515000 gives 15000.
        var good = ParsianResponseParser.ParseResponse(Encoding.ASCII.GetBytes($"{tags.Length + 5:D4}RQ{tags.Length:D3}{tags}"));

        Assert.Equal((0, 15000m, "123456789012", "000123", "12345678"),
            (good.ResponseCode, good.Price, good.RefNumberOrRRN, good.ResNumberOrTraceNumber, good.TerminalID));
        // This frame is correctly sized at 17 characters but carries only RN, so the missing RS
        // alone makes it fail.
        var bad = Assert.Throws<ParsianProtocolException>(() => ParsianResponseParser.ParseResponse(Encoding.ASCII.GetBytes("0017RN012123456789012")));
        Assert.Equal(ParsianProtocolFailure.ResponseParseFailed, bad.Failure);
    }

    [Fact]
    public void Pasargad_parser_checks_the_mac_and_the_response_code()
    {
        // The request framing builds the input to the response parser, so both directions share
        // one frame format.
        var frame = PasargadFrame.BuildRequestFrame("""{"RespCode":"51","RRN":"123456789012","Trace":"000123","Amt":"15000","Msg":""}""");
        var declined = PasargadResponseParser.ParseResponseFrame(frame);

        Assert.Equal((51, 15000m, "123456789012"), (declined.ResponseCode, declined.Price, declined.RefNumberOrRRN));
        // The English text must match PasargadErrorTranslator's entry for code 51.
        Assert.Equal(PasargadErrorTranslator.GetMessage(51).English, declined.ResponseEnglish);

        // Flipping every bit of the last byte must fail as InvalidMac, not as a parse error.
        frame[^1] ^= 0xFF;
        Assert.Equal(PasargadProtocolFailure.InvalidMac, Assert.Throws<PasargadProtocolException>(() => PasargadResponseParser.ParseResponseFrame(frame)).Failure);
        // Correctly framed but without RespCode, so the failure is a parse failure rather than a
        // MAC failure.
        var noCode = PasargadFrame.BuildRequestFrame("""{"RRN":"123456789012"}""");
        Assert.Equal(PasargadProtocolFailure.ResponseParseFailed, Assert.Throws<PasargadProtocolException>(() => PasargadResponseParser.ParseResponseFrame(noCode)).Failure);
        // An inquiry's Additional amount keeps its thousands separator whole.
        var inquiry = PasargadResponseParser.ParseInquiryResponseFrame(PasargadFrame.BuildRequestFrame("""{"RespCode":"0","Additional":"response_code=0;amount=12,000;reference=123456789012"}"""));
        Assert.Equal((0, 12000m, "123456789012"), (inquiry.ResponseCode, inquiry.Price, inquiry.RefNumberOrRRN));
    }

    [Fact]
    public void Mellat_parser_reads_tags_and_maps_status_texts()
    {
        // Built from tagged hex segments. The parser is expected to read response code 0, price
        // 15000, the RRN, the trace and the terminal from them.
        var good = MellatResponseParser.ParseResponse("3030303030303339" + "C0023030" + "C206123456789012" + "C7083132333435363738" + "C803000123" + "C5056037991234" + "B003015000" + "F692");

        Assert.Equal((0, 15000m, "123456789012", "000123", "12345678"),
            (good.ResponseCode, good.Price, good.RefNumberOrRRN, good.ResNumberOrTraceNumber, good.TerminalID));
        // Unlike the other parsers, this one reports problems through the response code rather
        // than throwing. The second frame maps its status text to 101, and the third frame yields
        // -1.
        Assert.Equal(101, MellatResponseParser.ParseResponse("3030303030303034" + "C0024655" + "0000").ResponseCode);
        Assert.Equal(-1, MellatResponseParser.ParseResponse("30303030").ResponseCode);
    }
}
