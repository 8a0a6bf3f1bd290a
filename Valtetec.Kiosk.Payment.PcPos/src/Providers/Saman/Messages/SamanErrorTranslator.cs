/*
 * Maps a numeric Saman response code to a pair of Persian and English messages through one
 * stateless switch. Several codes share a message: 13 and 79; 34, 43 and 63; 38, 69 and 75; and
 * 80, 84 and 91. Any code not listed, including 11 and negative values, falls to the "Unknown
 * Error 2" pair.
 */
namespace Valtetec.Kiosk.Payment.PcPos.Providers.Saman.Messages;

public static class SamanErrorTranslator
{
    /// <summary>
    /// The order of the arms has no effect because every case is a distinct constant, so a new code
    /// can go anywhere; adding a constant that is already listed fails to compile.
    /// </summary>
    public static (string PersianMessage, string EnglishMessage) GetMessage(int code)
    {
        // Code 0 is the success message; the other entries describe card, PIN, amount, terminal,
        // issuer, timeout or connection outcomes.
        return code switch
        {
            0 => ("تراکنش با موفقیت انجام پذیرفت", "Transaction successful"),
            1 => ("کارت کشیده شد", "Card Swiped"),
            2 => ("مبلغ تراکنش نمی تواند از حداقل مبلغ کوچکتر باشد", "Amount too small"),
            3 => ("عدم ارتباط با دستگاه", "No Connection to Device"),
            4 => ("اطلاعات نامعتبر", "Invalid Data"),
            5 => ("صفر ریال بدهی", "Zero Debt"),
            6 => ("خطا در دریافت اطلاعات", "Error receiving data"),
            7 => ("عدم دسترسی به این عملیات", "Operation not accessible"),
            8 => ("تراکنش یافت نشد", "Transaction not found"),
            9 => ("ترمینال نامعتبر", "Invalid Terminal"),
            10 => ("خطا در پاسخ", "Response Error"),
            12 => ("تراکنش نامعتبر", "Invalid Transaction"),
            13 => ("مبلغ نامعتبر", "Invalid Amount"),
            79 => ("مبلغ نامعتبر", "Invalid Amount"),
            14 => ("خطا در مقداردهی", "Initialization Error"),
            20 => ("پاسخ نامعتبر", "Invalid Response"),
            26 => ("خطا در تراکنش", "Transaction Error"),
            27 => ("این قبض قبلا پرداخت شده است", "Bill already paid"),
            28 => ("غیرقابل پرداخت", "Not Payable"),
            30 => ("خطا در قالب اطلاعات", "Invalid Data Format"),
            33 => ("تاریخ انقضای کارت سپری شده است", "Card Expired"),
            34 => ("اخطار امنیتی", "Security Warning"),
            63 => ("اخطار امنیتی", "Security Warning"),
            43 => ("اخطار امنیتی", "Security Warning"),
            38 => ("تعداد دفعات ورود رمز غلط بیش از حدمجاز است", "PIN Tries Exceeded"),
            51 => ("موجودی کافی نمی باشد", "Insufficient Funds"),
            55 => ("رمز کارت نا معتبر است", "Invalid PIN"),
            57 => ("انجام تراکنش مربوطه توسط دارنده ی کارت مجاز نمی باشد", "Transaction not permitted to CardHolder"),
            58 => ("انجام تراکنش مربوطه توسط پایانه ی انجام دهنده مجاز نمی باشد", "Transaction not permitted to Terminal"),
            61 => ("مبلغ تراکنش بیش از حد مجاز می باشد", "Withdrawal Limit Exceeded"),
            68 => ("عدم دریافت پاسخ در زمان مناسب", "Response Timeout"),
            69 => ("تعداد دفعات ورود رمزغلط بیش از حدمجاز است", "PIN Tries Exceeded"),
            75 => ("تعداد دفعات ورود رمزغلط بیش از حدمجاز است", "PIN Tries Exceeded"),
            78 => ("کارت غیرفعال میباشد", "Card Deactivated"),
            80 => ("عدم پاسخ از سوی صادرکننده ی کارت", "Issuer Down"),
            84 => ("عدم پاسخ از سوی صادرکننده ی کارت", "Issuer Down"),
            91 => ("عدم پاسخ از سوی صادرکننده ی کارت", "Issuer Down"),
            92 => ("مبالغ متفاوت", "Amount Mismatch"),
            96 => ("خطای نامشخص", "Unknown Error"),
            97 => ("عدم ارتباط با مرکز", "Center Connection Error"),
            98 => ("لغو عملیات توسط کاربر", "Cancelled by User"),
            99 => ("عدم دریافت پاسخ در زمان مناسب در کارتخوان", "POS Response Timeout"),
            _ => ("خطای ناشناخته 2", "Unknown Error 2")
        };
    }
}
