using Valtetec.Kiosk.Common.Contracts.POS.Enums;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Pasargad.Messages;

/// <summary>
/// Translates Pasargad POS error codes to Farsi and English messages.
/// </summary>
public static class PasargadErrorTranslator
{
    /// <summary>
    /// Gets the localized error message for a given Pasargad error code.
    /// </summary>
    public static (string Persian, string English) GetMessage(int code) => code switch
    {
        0 => ("تراکنش با موفقیت انجام شد", "Transaction successful"),
        1 => ("تراکنش لغو شد", "Transaction cancelled"),
        -1 => ("تراکنش توسط کاربر لغو شد", "Transaction cancelled by user"),
        -2 => ("درخواست نامعتبر است", "Invalid request data"),

        2 => ("تراکنش قبلا برگشت خورده است", "Transaction already reversed"),
        3 => ("پذیرنده نامعتبر است", "Invalid merchant"),
        5 => ("تراکنش لغو شد", "Transaction cancelled"),
        6 => ("خطای داخلی سیستم", "Internal system error"),
        9 => ("سیستم مشغول است", "System busy"),
        10 => ("پرداخت ناقص انجام شد", "Partial dispense"),
        12 => ("تراکنش نامعتبر است", "Invalid transaction"),
        13 => ("مبلغ نامعتبر است", "Invalid amount"),
        14 => ("کارت نامعتبر است", "Invalid card"),
        15 => ("پذیرنده/مرکز نامعتبر است", "Invalid acquirer"),

        17 => ("تراکنش توسط کاربر لغو شد", "Transaction cancelled by user"),
        19 => ("تراکنش را دوباره انجام دهید", "Please retry transaction"),
        20 => ("کد پاسخ نامعتبر است", "Invalid response code"),
        21 => ("عملی انجام نشد", "No action taken"),
        22 => ("عملکرد نامعتبر است", "Incorrect functioning"),
        25 => ("رکورد پیدا نشد", "Record not found"),

        30 => ("اطلاعات اجباری نامعتبر است", "Invalid required data"),
        31 => ("پذیرنده نامعتبر است", "Invalid acquirer"),
        32 => ("تراکنش به صورت ناقص انجام شد", "Partial completion"),
        33 => ("کارت منقضی شده است", "Expired card"),
        34 => ("تراکنش تایید نشد", "Not approved"),
        36 => ("کارت محدود شده است", "Restricted card"),
        38 => ("تعداد دفعات ورود رمز بیش از حد مجاز است", "PIN retry count exceeded"),
        39 => ("اطلاعات حساب نامعتبر است", "Unrecognized account information"),
        40 => ("تراکنش ناشناخته است", "Unknown transaction"),
        41 => ("کارت مفقودی است", "Lost card"),
        43 => ("کارت سرقتی است", "Stolen card"),
        51 => ("موجودی کافی نیست", "Insufficient funds"),
        54 => ("کارت منقضی شده است", "Expired card"),
        55 => ("رمز کارت اشتباه است", "Incorrect PIN"),
        56 => ("رکورد کارت وجود ندارد", "No card record"),
        57 => ("انجام تراکنش برای کارت مجاز نیست", "Service not allowed on card"),
        58 => ("انجام تراکنش برای پایانه مجاز نیست", "Card not allowed on terminal"),
        61 => ("مبلغ بیش از حد مجاز است", "Withdrawal amount limit exceeded"),
        62 => ("کارت محدود شده است", "Restricted card"),
        64 => ("مبلغ برگشت نامعتبر است", "Invalid reversal amount"),
        65 => ("تعداد برداشت بیش از حد مجاز است", "Withdrawal count exceeded"),
        66 => ("حساب غیرفعال است", "Inactive account"),
        67 => ("کارت ضبط شود", "Capture card"),
        68 => ("پاسخ در زمان مناسب دریافت نشد", "Response received too late"),

        75 => ("تعداد دفعات ورود رمز بیش از حد مجاز است", "Password retry count exceeded"),
        76 => ("مبلغ تبادل نامعتبر است", "Incorrect interchange amount"),
        77 => ("روز کاری نامعتبر است", "Invalid working day"),
        78 => ("کارت غیرفعال است", "Inactive card"),
        79 => ("حساب تعریف نشده است", "Undefined account"),
        80 => ("خطای داخلی", "Internal error"),
        84 => ("پاسخی دریافت نشد", "No response"),
        85 => ("شماره نامعتبر است", "Invalid number"),
        90 => ("عملیات پایان روز در حال انجام است", "Cutoff in progress"),
        91 => ("تایم اوت", "Timeout"),
        92 => ("صادرکننده کارت نامعتبر است", "Invalid card issuer"),
        93 => ("تراکنش ناقص است", "Incomplete transaction"),
        94 => ("پیام تکراری است", "Duplicate message"),
        95 => ("رمز قبلی اشتباه است", "Incorrect old PIN"),
        96 => ("خطای داخلی سوئیچ", "Internal switch error"),
        97 => ("شارژ تمام شده است", "All charge sold"),
        98 => ("شارژ موجود نیست", "Charge not available"),
        99 => ("شناسه قبض/پرداخت نادرست است", "Incorrect bill/payment id"),

        100 => ("تراکنش چندمرحله\u200Cای موفق بود", "Multi-step transaction successful"),
        110 => ("موجودی کافی نیست", "Shortage of funds"),
        111 => ("مبلغ تراکنش نامعتبر است", "Invalid transaction amount"),
        112 => ("خطا در پرداخت", "Error in payment"),
        113 or 114 => ("کاغذ موجود نیست", "No paper"),
        115 => ("تراکنش لغو شد", "Cancelled"),
        116 => ("تایید پرداخت قبض", "Bill payment confirmation"),
        117 => ("سرویس شخص ثالث موجود نیست", "Third-party service unavailable"),
        118 => ("خطا در خارج کردن کارت", "Failure to withdraw card"),
        120 => ("مبلغ تراکنش نامعتبر است", "Invalid transaction amount"),
        121 => ("رمز ترمینال نامعتبر است", "Invalid terminal password"),
        122 => ("شناسه قبض نامعتبر است", "Invalid bill id"),
        123 => ("شناسه پرداخت نامعتبر است", "Invalid payment id"),
        124 => ("اطلاعات تراکنش کافی نیست", "Insufficient transaction data"),
        125 => ("کد شارژ نامعتبر است", "Invalid voucher code"),

        126 => ("تراکنش پیدا نشد", "Transaction not found"),
        127 => ("زمان کارت\u200Cخوان یا ورود رمز تمام شد", "Card reader or PIN entry timeout"),
        128 => ("تراکنش توسط کاربر لغو شد", "Transaction cancelled by user"),
        129 => ("خطای دیگر", "Other terminal error"),
        130 => ("کاغذ چاپ موجود نیست", "No print paper available"),
        131 => ("مبلغ نامعتبر است", "Invalid price"),
        132 => ("تایم اوت", "Timeout"),
        133 => ("ارتباط با پوز قطع شد", "POS disconnected"),
        134 => ("چندحسابی نامعتبر است", "Invalid multiple account"),
        135 => ("حساب نامعتبر است", "Invalid account"),
        136 => ("تراکنش ناموفق بود", "Unsuccessful transaction"),
        137 => ("خطا در انتقال فایل", "File transfer error"),
        138 => ("تراکنش ناقص است", "Incomplete transaction"),
        139 => ("خطای ورود به سیستم", "Logon error"),
        140 => ("تراکنش قبلا تسویه شده است", "Transaction already settled"),

        161 => ("مبلغ کافی نیست", "Insufficient amount"),

        501 => ("خطای MAC", "MAC validation failed"),
        506 => ("تراکنش کامل نشد یا عملیات ناموفق بود", "Transaction was not completed or operation failed"),
        999 => ("تراکنش توسط پوز لغو شد", "Cancelled by POS"),
        1000 => ("خطای نامشخص", "Other error"),

        _ => ("خطای نامشخص", "Unknown error")
    };

    /// <summary>
    /// Gets the high-level failure category for business policy.
    /// </summary>
    public static PaymentFailureCategory GetFailureCategory(int code) => code switch
    {
        0 or 100 => PaymentFailureCategory.None,

        1 or -1 or 5 or 17 or 115 or 128 or 999 => PaymentFailureCategory.UserCancelled,

        -2 or 13 or 30 or 111 or 120 or 124 or 131 => PaymentFailureCategory.RequestRejected,

        14 or 36 or 41 or 43 or 56 or 57 or 58 or 62 or 67 or 78 or 92 => PaymentFailureCategory.InvalidCard,

        33 or 54 => PaymentFailureCategory.ExpiredCard,

        38 or 55 or 75 or 95 => PaymentFailureCategory.IncorrectPin,

        51 or 110 or 161 => PaymentFailureCategory.InsufficientFunds,

        61 or 65 => PaymentFailureCategory.AmountLimitExceeded,

        68 or 84 or 91 or 127 or 132 or 133 => PaymentFailureCategory.Timeout,

        2 or 64 or 140 => PaymentFailureCategory.ProviderRejected,

        6 or 80 or 96 or 112 or 129 or 136 or 139 or 1000 => PaymentFailureCategory.HostIssue,

        501 => PaymentFailureCategory.SecurityMacFailed,

        126 => PaymentFailureCategory.TransactionNotFound,

        134 or 135 => PaymentFailureCategory.InvalidAccount,

        _ => PaymentFailureCategory.DeviceProblem
    };

    /// <summary>
    /// Determines if the error code represents a success.
    /// </summary>
    public static bool IsSuccess(int code) => code is 0 or 100;

    /// <summary>
    /// Determines if the error code represents a user cancellation.
    /// </summary>
    public static bool IsUserCancelled(int code) =>
        GetFailureCategory(code) == PaymentFailureCategory.UserCancelled;

    /// <summary>
    /// Determines if the error code represents a timeout.
    /// </summary>
    public static bool IsTimeout(int code) => GetFailureCategory(code) == PaymentFailureCategory.Timeout;
}
