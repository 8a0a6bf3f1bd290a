/*
 * Builds the binary request packets sent to a Saman PC-POS terminal for sale, sale
 * acknowledgement, inquiry and dispose. Each builder assembles a hex string from fixed codes,
 * decimal digit fields and length-prefixed windows-1256 text. PackWithMac then turns that string
 * into bytes and appends an 8-byte DES CBC-MAC. The static constructor registers the code-page
 * provider, which HexEncode needs before it can ask for windows-1256. The sale path parses and
 * validates the amounts, derives mode flags from the configuration and the request, and appends
 * its fields in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Saman.Internals;

internal static class SamanProtocol
{
    private const string Header = "0300";
    private const string ConstantField1 = "0003333030";
    private const string ConstantField2 = "333634";
    private const string DllVersion = "0007312E342E312E30";

    /// <summary>
    /// Runs once before the class is first used; without it, Encoding.GetEncoding("windows-1256")
    /// throws on .NET Core, which does not include code pages by default.
    /// </summary>
    static SamanProtocol()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Key used by CalculateMac, so it signs every packet this class builds.
    /// </summary>
    private static readonly byte[] SspKey = [0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF];

    /// <summary>
    /// Amounts are parsed and validated before any field is built, so invalid input throws before
    /// the clock or the encoders are touched.
    /// </summary>
    public static byte[] BuildSaleRequest(POSRequest request, POSConfigurations config)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(config);

        var amounts = ParseAmounts(request);
        // Enumerable.Sum over longs is checked, so a total beyond the long range throws
        // OverflowException.
        var totalAmount = amounts.Sum();
        ValidateSupportedSaleMode(request, config, amounts);

        // The pattern groups as (above SingleAccount and below PercentageApportionment) or
        // ExtendedPercentage, because 'and' binds tighter than 'or'; the range test follows the
        // enum's numeric order.
        var isMultiAccount = config.POSPurchaseMode == POSPurchaseModes.MultiAccountPurchase || config.AccountRoutingMode is > AccountRoutingMode.SingleAccount and < AccountRoutingMode.PercentageApportionment or AccountRoutingMode.ExtendedPercentage;
        // The identifier flag can be set by the mode or the identifier setting even when
        // PurchaseIDs is empty; in that case only the metadata flag changes and no identifier
        // field is written.
        var hasIdentifier = config.POSPurchaseMode == POSPurchaseModes.SinglePurchaseIdPurchase
            || config.IdentifierMode == PaymentIdentifierMode.TreasuryIdentifier
            || (request.PurchaseIDs is { Count: > 0 });
        var isBarcode = !string.IsNullOrWhiteSpace(request.Barcode) && config.SupportsBarcode;

        // The defaults describe a single-account sale. Multi-account takes precedence over the
        // identifier case, and the barcode flag is applied on top of either result.
        var saleMode = "00";
        var paymentType = "05";
        var metadataFlags = "81";

        if (isMultiAccount)
        {
            saleMode = "01";
            paymentType = "07";
            metadataFlags = "83";
        }
        else if (hasIdentifier)
        {
            metadataFlags = "83";
        }

        if (isBarcode)
        {
            // Example: a plain sale with a barcode yields "C1", while an identifier or
            // multi-account sale with a barcode yields "C3".
            metadataFlags = metadataFlags == "81" ? "C1" : "C3";
        }

        // Produces 16 hex digits, which is 8 bytes; a plain single sale gives "3018008000058081".
        var header = $"30{"18"}{saleMode}{"80"}00{paymentType}{"80"}{metadataFlags}";
        // Twelve zero-padded decimal digits that hex-decode into 6 packed bytes, e.g. 50000
        // becomes "000000050000".
        var amountField = totalAmount.ToString("000000000000", CultureInfo.InvariantCulture);
        // Uses the local clock as hour, minute, zero seconds, month and day, e.g. 14:07 on 9 March
        // gives "1407000309".
        var printTime = DateTime.Now.ToString("HHmm00MMdd", CultureInfo.InvariantCulture);

        var printBlock = BuildPrintBlock(request.CustomizedPrints, totalAmount);

        var barcodeField = string.Empty;
        if (isBarcode)
        {
            // The barcode is trimmed and prefixed with "0", and that "0" counts toward the length.
            barcodeField = ToHexLengthValue("0" + request.Barcode!.Trim());
        }

        var identifierArea = string.Empty;
        if (isMultiAccount)
        {
            // A multi-account sale carries every amount, with its identifier and account, in one
            // length-prefixed string.
            identifierArea = ToHexLengthValue(BuildMultiAccountString(request, amounts, config));
        }
        else if (hasIdentifier)
        {
            if (request.PurchaseIDs is { Count: > 0 })
            {
                // Only the first purchase identifier is sent for a single-account sale.
                identifierArea = ToHexLengthValue(request.PurchaseIDs[0].Trim());
            }
        }

        // Fields are positional with no separators, so their order and widths define the packet;
        // empty barcode and identifier fields add nothing.
        var packet = new StringBuilder();
        packet.Append(Header);
        packet.Append(header);
        packet.Append("000000");
        packet.Append(amountField);
        packet.Append(printTime);
        packet.Append("14");
        packet.Append(ConstantField1);
        packet.Append(printBlock);
        packet.Append(ConstantField2);
        packet.Append(DllVersion);
        packet.Append(barcodeField);
        packet.Append(identifierArea);

        return PackWithMac(packet.ToString());
    }

    public static byte[] BuildSaleAcknowledgementRequest(string terminalId, bool isAcknowledged, string? responseTime, string? responseDate)
    {
        if (string.IsNullOrWhiteSpace(terminalId))
        {
            throw new SamanProtocolException(SamanProtocolFailure.PacketBuildFailed, "Saman sale completion packet requires TerminalID.");
        }

        const string actionFlags = "2018008000800001";
        // This code is the only difference between an acknowledgement and a rejection.
        var ackCode = isAcknowledged ? "000004" : "000005";
        var now = DateTime.Now;
        // Takes the first four characters of the response time and the last four of the response
        // date, e.g. a date of "14030215" gives "0215". Blank or shorter values fall back to the
        // local clock, and characters that are not hex digits make PackWithMac fail with
        // PacketBuildFailed.
        var time = !string.IsNullOrWhiteSpace(responseTime) && responseTime.Length >= 4
            ? responseTime[..4]
            : now.ToString("HHmm", CultureInfo.InvariantCulture);
        var date = !string.IsNullOrWhiteSpace(responseDate) && responseDate.Length >= 4
            ? responseDate[^4..]
            : now.ToString("MMdd", CultureInfo.InvariantCulture);

        var packet = new StringBuilder();
        packet.Append(Header);
        packet.Append(actionFlags);
        packet.Append(ackCode);
        packet.Append(time);
        packet.Append("00");
        packet.Append(date);
        packet.Append("14");
        // The terminal ID is hex-encoded with no length prefix and closes the packet.
        packet.Append(HexEncode(terminalId.Trim()));

        return PackWithMac(packet.ToString());
    }

    /// <summary>
    /// Passes no response time or date, so both come from the local clock.
    /// </summary>
    public static byte[] BuildFinalizeRequest(string terminalId, bool isSuccess)
    {
        return BuildSaleAcknowledgementRequest(terminalId, isSuccess, null, null);
    }

    /// <summary>
    /// Gives the same output as BuildFinalizeRequest for the same arguments.
    /// </summary>
    public static byte[] BuildTwoStepCompletionRequest(string terminalId, bool isConfirm)
    {
        return BuildSaleAcknowledgementRequest(terminalId, isConfirm, null, null);
    }

    /// <summary>
    /// Without a reference number, the query uses the first flag set and has no reference field;
    /// with one, the flags change and the trimmed reference is added with a length prefix.
    /// </summary>
    public static byte[] BuildInquiryRequest(InquiryRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        var refItem = string.Empty;
        var actionFlags = "2018008000008001";
        if (!string.IsNullOrWhiteSpace(request.RefNumberOrRRN))
        {
            actionFlags = "2018008000018001";
            refItem = ToHexLengthValue(request.RefNumberOrRRN.Trim());
        }

        var now = DateTime.Now;
        var time = now.ToString("HHmm00MMdd", CultureInfo.InvariantCulture);

        var packet = new StringBuilder();
        packet.Append(Header);
        packet.Append(actionFlags);
        packet.Append("395000");
        packet.Append(time);
        packet.Append("14");
        packet.Append(refItem);
        packet.Append(ConstantField2);

        return PackWithMac(packet.ToString());
    }

    public static byte[] BuildDisposeRequest()
    {
        var now = DateTime.Now;
        var time = now.ToString("HHmm00MMdd", CultureInfo.InvariantCulture);

        // A fixed command prefix, then the local time and date in the same layout as the sale
        // packet, then "14".
        var packet = "03002018008000000001000001" + time + "14";
        return PackWithMac(packet);
    }

    private static void ValidateSupportedSaleMode(POSRequest request, POSConfigurations config, IReadOnlyList<long> amounts)
    {
        if (amounts.Count == 0)
        {
            throw new SamanProtocolException(SamanProtocolFailure.InvalidAmount, "Saman sale requires at least one amount.");
        }

        // Zero is the value this check catches in practice, because NumberStyles.None rejects
        // signs and a negative value never parses.
        if (amounts.Any(amount => amount <= 0))
        {
            throw new SamanProtocolException(SamanProtocolFailure.InvalidAmount, "Saman sale amounts must be positive integers.");
        }

        if (config.CaptureMode is PaymentCaptureMode.Unknown)
        {
            throw new SamanProtocolException(SamanProtocolFailure.InvalidRequest, "Saman sale requires an explicit CaptureMode.");
        }

        // This case is rejected with the Unknown category rather than a validation category.
        if (config.AccountRoutingMode is AccountRoutingMode.PercentageApportionment)
        {
            throw new SamanProtocolException(SamanProtocolFailure.Unknown, "Saman percentage apportionment is not implemented yet.");
        }
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, so "-5", " 500", "1,000", a null entry or a value
    /// beyond the long range each throw InvalidAmount.
    /// </summary>
    private static List<long> ParseAmounts(POSRequest request)
    {
        if (request.Amounts is null || request.Amounts.Count == 0)
        {
            throw new SamanProtocolException(SamanProtocolFailure.InvalidAmount, "Saman sale request does not contain Amounts.");
        }

        var parsed = new List<long>(request.Amounts.Count);
        foreach (var value in request.Amounts)
        {
            if (!long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var amount))
            {
                throw new SamanProtocolException(SamanProtocolFailure.InvalidAmount, $"Saman sale amount is not a valid integer. Value={value}");
            }

            parsed.Add(amount);
        }

        return parsed;
    }

    /// <summary>
    /// Produces "identifier:amount:account" entries joined by ';', with "0" for any missing
    /// identifier or account. Example: amounts [1000, 2000], IDs ["A"] and no accounts give
    /// "A:1000:0;0:2000:0".
    /// </summary>
    private static string BuildMultiAccountString(POSRequest request, IReadOnlyList<long> amounts, POSConfigurations config)
    {
        var parts = new List<string>(amounts.Count);
        var purchaseIds = request.PurchaseIDs ?? [];
        var shabas = request.Shabas ?? [];

        for (var i = 0; i < amounts.Count; i++)
        {
            var identifier = purchaseIds.Count > i ? purchaseIds[i] : "0";
            var shaba = shabas.Count > i ? shabas[i] : "0";
            if (config.MultiAccountType == MultiAccountTypes.ByMultiPurchaseIds && purchaseIds.Count > i)
            {
                identifier = purchaseIds[i];
            }

            parts.Add($"{identifier}:{amounts[i].ToString(CultureInfo.InvariantCulture)}:{shaba}");
        }

        return string.Join(';', parts);
    }

    /// <summary>
    /// Layout: four decimal digits giving the byte length of the rest, then '3' and the line count
    /// in decimal, then for each line a descriptor, "32" and whichever of the title and value
    /// fields are present.
    /// </summary>
    private static string BuildPrintBlock(List<POSCustomizedPrint>? prints, long totalAmount)
    {
        var lines = prints is { Count: > 0 }
            ? prints
            : CreateDefaultPrintLines(totalAmount);

        var sb = new StringBuilder();
        // Example: two lines give "32".
        sb.Append('3');
        sb.Append(lines.Count);

        foreach (var line in lines)
        {
            var isTitle = !string.IsNullOrEmpty(line.PrintTitle);
            var isValue = !string.IsNullOrEmpty(line.PrintValue);

            // "30" marks a line that has both a title and a value; any other line gets "32" and
            // only the fields it has.
            var descriptor = isTitle && isValue ? "30" : "32";
            sb.Append(descriptor);
            sb.Append("32");

            if (isTitle)
            {
                sb.Append(BuildLegacyPrintTextField(line.PrintTitle!));
            }
            if (isValue)
            {
                sb.Append(BuildLegacyPrintTextField(line.PrintValue!));
            }
        }

        // Half the hex length is the byte count, and it is written as four decimal digits, e.g. 40
        // hex characters give "0020".
        var lengthHex = (sb.Length / 2).ToString("0000", CultureInfo.InvariantCulture);
        return lengthHex + sb.ToString();
    }

    /// <summary>
    /// Used when the request has no custom prints: it returns one line with a fixed title and the
    /// total in invariant N0 format, e.g. 1250000 gives "1,250,000".
    /// </summary>
    private static List<POSCustomizedPrint> CreateDefaultPrintLines(long totalAmount)
    {
        const int lineCount = 1;

        var prints = new List<POSCustomizedPrint>(lineCount);
        // SetCount sets the list length to 1 with a null slot, which the span write then fills.
        CollectionsMarshal.SetCount(prints, lineCount);

        var printsSpan = CollectionsMarshal.AsSpan(prints);
        var i = 0;

        printsSpan[i] = new POSCustomizedPrint
        {
            PrintTitle = "مبلغ كل:",
            PrintValue = totalAmount.ToString("N0", CultureInfo.InvariantCulture)
        };

        return prints;
    }

    /// <summary>
    /// The length is three decimal digits stored as text bytes, e.g. a 5-character text is preceded
    /// by "005" as three bytes; windows-1256 is single-byte, so for ordinary characters the
    /// character count matches the byte count.
    /// </summary>
    private static string BuildLegacyPrintTextField(string text)
    {
        var valueHex = HexEncode(text);
        var lengthHex = HexEncode(text.Length.ToString("000", CultureInfo.InvariantCulture));
        return lengthHex + valueHex;
    }

    /// <summary>
    /// Unlike the print field, the length here is the byte count as four decimal digits that
    /// hex-decode into two packed bytes, e.g. a 3-byte text gets "0003".
    /// </summary>
    private static string ToHexLengthValue(string text)
    {
        var valueHex = HexEncode(text);
        var lengthHex = (valueHex.Length / 2).ToString("0000", CultureInfo.InvariantCulture);
        return lengthHex + valueHex;
    }

    /// <summary>
    /// With the default fallback, characters missing from windows-1256 are replaced by a substitute
    /// byte instead of throwing.
    /// </summary>
    private static string HexEncode(string text)
    {
        return Convert.ToHexString(Encoding.GetEncoding("windows-1256").GetBytes(text));
    }

    /// <summary>
    /// A hex string of odd length or with non-hex characters makes FromHexString throw, and that
    /// error is wrapped as PacketBuildFailed. A SamanProtocolException from the MAC step keeps its
    /// own category.
    /// </summary>
    private static byte[] PackWithMac(string hexWithoutMac)
    {
        try
        {
            var payload = Convert.FromHexString(hexWithoutMac);
            var mac = CalculateMac(payload);

            // On the wire, the payload is followed directly by the 8 MAC bytes.
            var packed = new byte[payload.Length + mac.Length];
            Buffer.BlockCopy(payload, 0, packed, 0, payload.Length);
            Buffer.BlockCopy(mac, 0, packed, payload.Length, mac.Length);
            return packed;
        }
        catch (SamanProtocolException)
        {
            throw;
        }
        catch (Exception ex)
        {
            throw new SamanProtocolException(SamanProtocolFailure.PacketBuildFailed, "Saman packet build failed.", ex);
        }
    }

    /// <summary>
    /// Computes a CBC-MAC with manual zero fill. Example: a 26-byte payload is padded to 32 bytes
    /// and encrypted with a zero IV, and the last 8 ciphertext bytes are returned.
    /// </summary>
    private static byte[] CalculateMac(byte[] message)
    {
        if (message.Length == 0)
        {
            throw new SamanProtocolException(SamanProtocolFailure.MacGenerationFailed, "Cannot calculate Saman MAC for an empty message.");
        }

        try
        {
            // Rounds up to a multiple of 8 because PaddingMode.None rejects partial blocks; an
            // aligned message gets no extra block.
            var padded = new byte[((message.Length + 7) / 8) * 8];
            Buffer.BlockCopy(message, 0, padded, 0, message.Length);

            using var des = DES.Create();
            des.Mode = CipherMode.CBC;
            des.Padding = PaddingMode.None;
            des.Key = SspKey;
            des.IV = new byte[8];
            using var encryptor = des.CreateEncryptor();
            var encrypted = encryptor.TransformFinalBlock(padded, 0, padded.Length);
            if (encrypted.Length < 8)
            {
                throw new SamanProtocolException(SamanProtocolFailure.MacGenerationFailed, "Saman MAC output was shorter than 8 bytes.");
            }

            var mac = encrypted[^8..];
            if (mac.All(value => value == 0))
            {
                throw new SamanProtocolException(SamanProtocolFailure.MacGenerationFailed, "Saman MAC output was all zeros.");
            }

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
}
