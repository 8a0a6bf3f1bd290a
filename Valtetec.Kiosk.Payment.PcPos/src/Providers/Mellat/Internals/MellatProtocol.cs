/*
 * Builds the byte frames sent to the terminal. Each builder writes tag-length-value records as hex
 * text through AppendTlv. PackWithCrc then prefixes the payload length, appends a CRC from
 * MellatCrypto and converts the text to bytes; BuildDisposeRequest alone sends raw text with
 * neither. Text values go through HexEncode, whose windows-1256 lookup needs the code-pages
 * provider that MellatService's constructor registers on .NET Core and later.
 */
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using System.Text;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Mellat.Internals
{
    internal static class MellatProtocol
    {
        // کدهای عملیات (Opcodes)
        private const string TAG_OPCODE = "A2";

        // Tag های اجباری
        private const string TAG_PRINT_TITLE = "A4";
        private const string TAG_PRINT_TEXT = "B6";
        private const string TAG_AMOUNT = "B0";
        private const string TAG_ACCOUNT_SINGLE = "B2"; // برای حالت تک حسابی
        private const string TAG_ACCOUNT_MULTI = "B7";  // برای حالت چند حسابی
        private const string TAG_RRN = "B5";
        private const string TAG_VERIFY_FLAG = "BB";
        private const string TAG_REQUEST_ID = "BA";

        // --- متدهای ساخت (Builders) ---

        public static byte[] BuildSaleRequest(POSRequest request, POSConfigurations config)
        {
            var sb = new StringBuilder();

            // 1. تعیین کدهای عملیات بر اساس حالت پرداخت
            bool isMultiAccount = config.POSPurchaseMode == POSPurchaseModes.MultiAccountPurchase;
            // Any mode other than MultiAccountPurchase, SinglePurchaseIdPurchase included, is sent
            // with opcode 01.
            string opcodeOuter = isMultiAccount ? "04" : "01"; // 04 = Multi, 01 = Single

            AppendTlv(sb, TAG_OPCODE, opcodeOuter);

            // 2. پارامترهای عمومی
            var firstPrint = request.CustomizedPrints?.FirstOrDefault();
            // A null or empty print list, or a first entry with no title, gives the title
            // "Payment".
            string title = firstPrint?.PrintTitle ?? "Payment";
            AppendTlv(sb, TAG_PRINT_TITLE, HexEncode(title));

            // محاسبه مجموع مبلغ
            long totalAmount = CalculateTotalAmount(request);
            // The decimal digits are used directly as hex digits, two per byte: 12500 becomes
            // "012500" and is sent as 01 25 00.
            string amountHex = totalAmount.ToString();
            if (amountHex.Length % 2 != 0) amountHex = "0" + amountHex;
            AppendTlv(sb, TAG_AMOUNT, amountHex);

            // 3. پارامترهای خاص حالت
            if (isMultiAccount)
            {
                // در حالت مولتی آماونت، اطلاعات حساب‌ها در فیلد B7 با فرمت خاصی ارسال می‌شود
                // فرمت: "TxInfo,Amount;" برای هر بخش
                string multiAccData = BuildMultiAccountString(request, config);
                // Example: amounts ["1000","2000"] with IDs ["7"] under ByIndex give
                // "7,1000;0,2000;", which is sent as text; more than 255 encoded bytes makes
                // AppendTlv throw.
                AppendTlv(sb, TAG_ACCOUNT_MULTI, HexEncode(multiAccData));
            }
            else if (config.POSPurchaseMode == POSPurchaseModes.SinglePurchaseIdPurchase)
            {
                // حالت تک حسابی با شماره فاکتور
                if (request.PurchaseIDs?.Count > 0)
                {
                    string txInfo = request.PurchaseIDs[0];
                    // The purchase ID is packed as hex digits rather than encoded as text, so
                    // "12345" goes out as 01 23 45; a non-hex character makes the conversion
                    // inside PackWithCrc throw FormatException.
                    if (txInfo.Length % 2 != 0) txInfo = "0" + txInfo;
                    AppendTlv(sb, TAG_ACCOUNT_SINGLE, txInfo);
                }
            }

            // 4. مشخصات پرینت (اختیاری)
            if (request.CustomizedPrints != null && request.CustomizedPrints.Count > 0)
            {
                var printSb = new StringBuilder();
                foreach (var p in request.CustomizedPrints)
                {
                    // Entries with an empty value are skipped and every other entry adds a
                    // "Title:Value" line; when none remain, no B6 record is written.
                    if (!string.IsNullOrEmpty(p.PrintValue))
                        printSb.Append($"{p.PrintTitle}:{p.PrintValue}\n");
                }
                if (printSb.Length > 0)
                    AppendTlv(sb, TAG_PRINT_TEXT, HexEncode(printSb.ToString()));
            }

            // 5. پرچم تایید (BB)
            AppendTlv(sb, TAG_VERIFY_FLAG, HexEncode("1"));

            return PackWithCrc(sb.ToString());
        }

        public static byte[] BuildFinalizeRequest(string rrn, bool isSuccess)
        {
            var sb = new StringBuilder();
            // 22 is sent when isSuccess is true and 23 otherwise; an empty RRN leaves a frame with
            // only the opcode record, which MellatService sends when neither the caller nor the
            // last payment supplied one.
            string opcode = isSuccess ? "22" : "23";
            AppendTlv(sb, TAG_OPCODE, opcode);

            if (!string.IsNullOrEmpty(rrn))
            {
                AppendTlv(sb, TAG_RRN, HexEncode(rrn));
            }

            return PackWithCrc(sb.ToString());
        }

        public static byte[] BuildInquiryRequest(InquiryRequest request)
        {
            var sb = new StringBuilder();
            AppendTlv(sb, TAG_OPCODE, "16"); // 16 = Inquiry
            // The tag constant named for print titles carries the text "1" here, hex 31.
            AppendTlv(sb, TAG_PRINT_TITLE, HexEncode("1"));

            if (!string.IsNullOrEmpty(request.RefNumberOrRRN))
            {
                AppendTlv(sb, TAG_REQUEST_ID, HexEncode(request.RefNumberOrRRN));
            }

            return PackWithCrc(sb.ToString());
        }

        /// <summary>
        /// Sends the six bytes of "CANCEL" with no length prefix, TLV record or CRC.
        /// </summary>
        public static byte[] BuildDisposeRequest()
        {
            // ارسال CANCEL برای ریست کردن ترمینال
            return HexToBytes(HexEncode("CANCEL"));
        }

        // --- متدهای کمکی ---

        private static string BuildMultiAccountString(POSRequest request, POSConfigurations config)
        {
            var sb = new StringBuilder();

            // اطلاعات موجود را می‌گیریم
            var amounts = request.Amounts ?? new List<string>();
            var ids = request.PurchaseIDs ?? new List<string>();
            var shabas = request.Shabas ?? new List<string>();

            // There is one entry per amount: an ID or IBAN list shorter than the amounts leaves
            // "0" at the missing positions, and extra IDs or IBANs are ignored.
            for (int i = 0; i < amounts.Count; i++)
            {
                string txInfo = "0"; // مقدار پیش‌فرض

                switch (config.MultiAccountType)
                {
                    case MultiAccountTypes.ByIndex:
                        if (ids.Count > i) txInfo = ids[i];
                        break;
                    case MultiAccountTypes.ByIBAN:
                        if (shabas.Count > i) txInfo = shabas[i];
                        break;
                    // Prefers the purchase ID at this position and falls back to the IBAN only
                    // when the ID list is too short.
                    case MultiAccountTypes.MellatOrSheba:
                        if (ids.Count > i) txInfo = ids[i];
                        else if (shabas.Count > i) txInfo = shabas[i];
                        break;
                    default:
                        if (ids.Count > i) txInfo = ids[i];
                        break;
                }

                string amt = amounts[i];
                sb.Append($"{txInfo},{amt};");
            }

            return sb.ToString();
        }

        private static void AppendTlv(StringBuilder sb, string tag, string valueHex)
        {
            // The length byte counts value bytes and is written as two hex digits, so values over
            // 255 bytes are rejected.
            int len = valueHex.Length / 2;
            if (len > 255) throw new ArgumentException($"Value for tag {tag} exceeds 255 bytes.", nameof(valueHex));
            sb.Append(tag);
            // Example: tag B0 with the value "012500" appends "B003012500".
            sb.Append(len.ToString("X2"));
            sb.Append(valueHex);
        }

        private static byte[] PackWithCrc(string hexPayload)
        {
            // محاسبه طول
            int payloadLen = hexPayload.Length / 2;
            // The byte count is written as eight ASCII digits of one byte each, so a 3-byte
            // payload gets "00000003", hex 3030303030303033.
            string lenHex = HexEncode(payloadLen.ToString("00000000")); // 8 بایت

            string dataToSend = lenHex + hexPayload;
            // The CRC covers the length prefix and the payload, and it is appended as two bytes,
            // high byte first.
            string crc = MellatCrypto.CalculateCRC16(dataToSend);

            return HexToBytes(dataToSend + crc);
        }

        private static string HexEncode(string text)
        {
            // BitConverter joins byte pairs with dashes; removing them leaves two uppercase hex
            // digits per byte.
            return BitConverter.ToString(Encoding.GetEncoding("windows-1256").GetBytes(text)).Replace("-", "");
        }

        public static byte[] HexToBytes(string hex)
        {
            // Odd-length input gains a leading zero, so "ABC" becomes 0x0A 0xBC.
            if (hex.Length % 2 != 0) hex = "0" + hex;
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < hex.Length; i += 2)
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            return bytes;
        }

        private static long CalculateTotalAmount(POSRequest request)
        {
            long total = 0;
            if (request.Amounts != null)
            {
                foreach (var amt in request.Amounts)
                {
                    // Amounts that do not parse as long add nothing to the total, although
                    // BuildMultiAccountString still sends them as written.
                    if (long.TryParse(amt, out long val))
                        total += val;
                }
            }
            return total;
        }
    }
}
