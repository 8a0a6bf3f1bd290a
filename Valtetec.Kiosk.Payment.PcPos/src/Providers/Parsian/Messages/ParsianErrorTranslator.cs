/*
 * Maps Parsian response codes to a Persian/English message pair and to a PaymentFailureCategory.
 * The two switches are separate, so a code can have a message but no category. The codes 12, 38,
 * 41, 43, 57, 58, 64, 65 and 75 fall to Unknown. IsUserCancelled and IsTimeout go through
 * GetFailureCategory, so changing a category mapping changes them too.
 */
using Valtetec.Kiosk.Common.Contracts.POS.Enums;

namespace Valtetec.Kiosk.Payment.PcPos.Providers.Parsian.Messages;

public static class ParsianErrorTranslator
{
    /// <summary>
    /// Any unlisted code, positive or negative, returns the "Unknown error" pair instead of
    /// throwing.
    /// </summary>
    public static (string Persian, string English) GetMessage(int code) => code switch
    {
        0 => ("تراکنش با موفقیت انجام پذیرفت", "Transaction successful"),
        12 => ("تراکنش نامعتبر است", "Invalid transaction"),
        17 => ("تراکنش توسط کاربر لغو شد", "Transaction cancelled by user"),
        33 => ("کارت منقضی شده است", "Expired card"),
        38 => ("تعداد دفعات ورود رمز بیش از حد مجاز است", "PIN retry count exceeded"),
        41 => ("کارت مفقودی است", "Lost card"),
        43 => ("کارت سرقتی است", "Stolen card"),
        50 => ("ارتباط با پوز پارسیان برقرار نشد", "Parsian POS connection failed"),
        51 => ("موجودی کافی نمی\u200Cباشد", "Insufficient funds"),
        54 => ("تاریخ انقضای کارت سپری شده است", "Card expired"),
        55 => ("رمز کارت اشتباه است", "Incorrect PIN"),
        56 => ("کارت نامعتبر است", "Invalid card"),
        57 => ("انجام تراکنش برای کارت مجاز نیست", "Transaction not allowed for card"),
        58 => ("پایانه غیرمجاز است", "Unauthorized terminal"),
        61 => ("مبلغ بیش از حد مجاز است", "Amount limit exceeded"),
        64 => ("مبلغ برگشت نامعتبر است", "Invalid reversal amount"),
        65 => ("تعداد دفعات برداشت بیش از حد مجاز است", "Withdrawal frequency exceeded"),
        68 => ("پاسخ در زمان مناسب دریافت نشد", "Response received too late"),
        75 => ("تعداد دفعات ورود رمز بیش از حد مجاز است", "Password retry count exceeded"),
        91 => ("تایم\u200Cاوت در انجام تراکنش", "Transaction timeout"),
        96 => ("خطای داخلی سیستم", "Internal system error"),
        99 => ("تراکنش ناموفق یا بدون پاسخ قطعی از پوز پارسیان", "Parsian transaction failed or returned no definitive response"),
        -41 => ("مبلغ ارسالی به پوز پارسیان نامعتبر است", "Invalid Parsian amount"),
        -42 => ("شناسه پرداخت پارسیان نامعتبر است", "Invalid Parsian payment identifier"),
        -43 => ("مدل پرداخت انتخاب\u200Cشده برای پارسیان پشتیبانی نمی\u200Cشود", "Unsupported Parsian payment mode"),
        -44 => ("مدل تسهیم حساب انتخاب\u200Cشده برای پارسیان پشتیبانی نمی\u200Cشود", "Unsupported Parsian account routing mode"),
        _ => ("خطای نامشخص", "Unknown error")
    };

    /// <summary>
    /// Several codes share a category: 33 and 54 are ExpiredCard, and 68, 91 and 99 are all
    /// Timeout. 50 maps to POSBusy although its message describes a connection failure.
    /// </summary>
    public static PaymentFailureCategory GetFailureCategory(int code) => code switch
    {
        0 => PaymentFailureCategory.None,
        17 => PaymentFailureCategory.UserCancelled,
        33 => PaymentFailureCategory.ExpiredCard,
        50 => PaymentFailureCategory.POSBusy,
        51 => PaymentFailureCategory.InsufficientFunds,
        54 => PaymentFailureCategory.ExpiredCard,
        55 => PaymentFailureCategory.IncorrectPin,
        56 => PaymentFailureCategory.InvalidCard,
        61 => PaymentFailureCategory.InvalidAmount,
        68 => PaymentFailureCategory.Timeout,
        91 => PaymentFailureCategory.Timeout,
        96 => PaymentFailureCategory.InternalException,
        99 => PaymentFailureCategory.Timeout,
        -41 => PaymentFailureCategory.ProtocolBuildFailed,
        -42 => PaymentFailureCategory.ProtocolBuildFailed,
        -43 => PaymentFailureCategory.UnsupportedProviderFeature,
        -44 => PaymentFailureCategory.UnsupportedProviderFeature,
        _ => PaymentFailureCategory.Unknown
    };

    /// <summary>
    /// Checks the raw code directly, so it does not depend on the category mapping.
    /// </summary>
    public static bool IsSuccess(int code) => code == 0;

    public static bool IsUserCancelled(int code) => GetFailureCategory(code) == PaymentFailureCategory.UserCancelled;

    /// <summary>
    /// True for 68, 91 and 99. For example, IsTimeout(99) gives Timeout == Timeout.
    /// </summary>
    public static bool IsTimeout(int code) => GetFailureCategory(code) == PaymentFailureCategory.Timeout;
}
