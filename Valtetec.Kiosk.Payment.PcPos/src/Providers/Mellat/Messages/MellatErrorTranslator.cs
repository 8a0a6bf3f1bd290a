/*
 * Maps a numeric reply code to a Persian and an English display text, in that order. MellatService
 * calls it after parsing each terminal reply, overwriting whatever text the parser set. It calls
 * it again in CreateErrorResponse for its own local failures. Codes 0 to 99, 101 to 104 and 200
 * have cases, and every other value falls to the default pair. It keeps no state, and each call
 * only returns literals.
 */
namespace Valtetec.Kiosk.Payment.PcPos.Providers.Mellat.Messages
{
    public static class MellatErrorTranslator
    {
        /// <summary>
        /// Every branch returns two non-null literals, so callers can assign msg.Persian and
        /// msg.English without null checks.
        /// </summary>
        public static (string Persian, string English) GetMessage(int code)
        {
            // Lookup is by exact value. A code with no case is not an error here and simply gets
            // "Unknown Error", so a new code needs its own case to show a meaningful text.
            switch (code)
            {
                // Only the text follows from the code. Whether a reply counts as success is
                // decided by the callers: FinalizePaymentAsync compares the code with
                // SharedMetadata.ResponseCodes.Success, not with this text.
                case 0: return ("تراکنش با موفقیت انجام شد", "Transaction successful");
                case 1: return ("به صادر کننده کارت ارجاع گردد", "Refer to Card Issuer");
                case 2: return ("تراکنش اصلاحیه قبلی با موفقیت انجام شد", "Previous reversal successful");
                case 3: return ("پذیرنده کارت نامعتبر است", "Invalid Merchant");
                // Codes 4, 76 and 94 all report duplicates under different English texts, so
                // callers that react to duplicates have to branch on the number rather than the
                // wording.
                case 4: return ("شماره مرجع تراکنش تکراری است", "Duplicate RRN");
                case 5: return ("تراکنش نامعتبر است", "Invalid Transaction");
                case 6: return ("خطای داخلی سوییچ صادر کننده کارت", "Issuer Switch Internal Error");
                case 7: return ("شناسه قبض نادرست است", "Invalid Bill ID");
                // Codes 8 and 84 share the English text "Invalid Payment ID" while their Persian
                // texts differ, so the English text alone cannot identify the code.
                case 8: return ("شناسه پرداخت نادرست است", "Invalid Payment ID");
                case 9: return ("درخواست قبلی در حال انجام است", "Previous request in progress");
                case 10: return ("تراکنش اصلی در سیستم موجود نمی‌باشد", "Original transaction not found");
                case 11: return ("کد پردازش تراکنش اصلی معتبر نمی‌باشد", "Invalid original processing code");
                case 12: return ("رمز مورد نیاز است", "PIN Required");
                case 13: return ("مبلغ نامعتبر است", "Invalid Amount");
                case 14: return ("شماره کارت نامعتبر است", "Invalid Card Number");
                case 15: return ("سرویس درخواستی موجود نمی‌باشد", "Service not found");
                case 16: return ("شماره کارت با شماره کارت تراکنش اصلی یکسان نمی‌باشد", "Card number mismatch");
                // Code 17 is one of two cancellation texts; 101 reports a user cancel combined
                // with a data mismatch.
                case 17: return ("انجام تراکنش توسط کاربر لغو شد", "Cancelled by User");
                case 18: return ("در حال حاضر ارائه سرویس امکان پذیر نمی‌باشد", "Service currently unavailable");
                // Codes 19 and 98 both ask for a retry, and 20 and 98 both report a system error;
                // nothing here retries, because the pair only sets the texts.
                case 19: return ("تراکنش را دوباره انجام دهید", "Please retry");
                case 20: return ("سیستم دچار اشکال شده است", "System Error");
                case 21: return ("عملی انجام نشد", "No action taken");
                case 22: return ("خطای امنیتی رخ داده است", "Security Violation");
                case 23: return ("مبلغ کارمزد نامعتبر است", "Invalid Fee Amount");
                case 24: return ("امکان اجرای تراکنش برگشت وجود ندارد", "Reversal not possible");
                case 25: return ("تراکنش مرجع موجود نیست", "Reference transaction not found");
                case 26: return ("جمع مبلغ تراکنش‌های برگشتی از اصلی بیشتر است", "Reversal exceeds original amount");
                case 27: return ("مبلغ تراکنش اصلاحیه با اصلی یکسان نیست", "Reversal amount mismatch");
                case 28: return ("تراکنش اصلی قبلا برگشت خورده است", "Original already reversed");
                case 29: return ("امکان انجام تراکنش اصلاحیه وجود ندارد", "Correction not possible");
                // Code 30 arrives in a terminal reply. This differs from the local timeout, which
                // ExecuteTransactionAsync reports as 100 and which this method maps to the default
                // pair.
                case 30: return ("زمان درخواست خارج از بازه زمانی است", "Request timed out");
                case 31: return ("صادر کننده کارت نامعتبر است", "Invalid Issuer");
                case 32: return ("تراکنشی با این مشخصات پیدا نشد", "Transaction not found");
                case 33: return ("تاریخ انقضای کارت گذشته است", "Card Expired");
                case 34: return ("مشتری تراکنش برگشت با اصلی یکسان نیست", "Customer mismatch");
                case 35: return ("پذیرنده با بانک تماس بگیرید", "Contact Bank");
                case 36: return ("کارت محدود شده است", "Card Restricted");
                case 37: return ("نیازی به شناسه واریز نمی‌باشد", "Payment ID not required");
                case 38: return ("تعداد دفعات ورود رمز بیش از حد مجاز", "PIN Tries Exceeded");
                case 39: return ("حساب نامعتبر است", "Invalid Account");
                case 40: return ("شناسه واریز تراکنش اصلی موجود نیست", "Original Payment ID missing");
                case 41: return ("کارت نامعتبر است", "Invalid Card");
                case 42: return ("تراکنشی برای این Hash Code یافت نشد", "Hash Code mismatch");
                case 43: return ("زمان ارسال تراکنش همگون نیست", "Time mismatch");
                case 44: return ("مشتری در سامانه معتبر نمی‌باشد", "Invalid Customer");
                case 45: return ("شناسه واریز اجباری است", "Payment ID required");
                case 46: return ("حساب فروشنده مجوز برداشت ندارد", "Merchant withdrawal not allowed");
                case 47: return ("نوع حساب مجوز عملیات ندارد", "Account type restricted");
                case 48: return ("حساب مجوز واریز/برداشت ندارد", "Account restricted");
                case 49: return ("حساب فروشنده معتبر نمی‌باشد", "Invalid Merchant Account");
                case 50: return ("تاریخ تراکنش اصلاحیه متفاوت است", "Reversal date mismatch");
                case 51: return ("موجودی حساب کافی نیست", "Insufficient Funds");
                case 52: return ("فرمت تاریخ تسویه اشتباه است", "Invalid Settlement Date");
                case 53: return ("مشتری تراکنش اصلاحیه متفاوت است", "Reversal customer mismatch");
                case 54: return ("مبلغ واریز کمتر از حداقل است", "Deposit below minimum");
                case 55: return ("رمز نادرست است", "Incorrect PIN");
                case 56: return ("امکان حذف اطلاعات مشتری نیست", "Cannot delete customer info");
                case 57: return ("دارنده کارت مجاز به انجام تراکنش نیست", "Cardholder not authorized");
                case 58: return ("پایانه مجاز به انجام تراکنش نیست", "Terminal not authorized");
                case 59: return ("رمز شارژ موجود نیست", "Voucher not found");
                case 60: return ("خطای داخلی استخراج رمز", "Voucher Error");
                case 61: return ("مبلغ برداشت بیش از حد مجاز", "Withdrawal limit exceeded");
                case 62: return ("کد کالا نامعتبر است", "Invalid Item Code");
                // The English "Internal Error" also appears with code 96 when DoPaymentAsync
                // catches an exception, so the same English text can come with two different
                // codes.
                case 63: return ("خطای داخلی", "Internal Error");
                case 64: return ("اطلاعات تماس مشتری تعریف نشده", "Customer contact missing");
                case 65: return ("دفعات برداشت بیش از حد مجاز", "Frequency limit exceeded");
                case 66: return ("شعبه مشتری تعریف نشده است", "Branch not defined");
                case 67: return ("حواله‌ای موجود نمی‌باشد", "Transfer not found");
                case 68: return ("پاسخی از صادرکننده دریافت نشد", "No response from Issuer");
                case 69: return ("شماره کارت/حساب مقصد نامعتبر", "Invalid Destination");
                case 70: return ("کد کاربری یا رمز نامعتبر", "Invalid User/Pass");
                case 71: return ("فرمت پیام اشتباه است", "Invalid Message Format");
                case 72: return ("مبلغ تراکنش کمتر از کارمزد", "Amount less than fee");
                case 73: return ("نوع مشتری نامعتبر", "Invalid Customer Type");
                case 74: return ("شرایط حساب فروشنده معتبر نیست", "Merchant Account Invalid");
                case 75: return ("کد رزرو تکراری است", "Duplicate Reserve ID");
                case 76: return ("شماره پیگیری تکراری است", "Duplicate Trace No");
                case 77: return ("تاریخ روزکاری نامعتبر است", "Invalid Working Day");
                case 78: return ("مبدا و مقصد یکسان است", "Source/Dest Identical");
                case 79: return ("کارت غیرفعال است", "Card Inactive");
                case 80: return ("حساب پذیرنده تعریف نشده", "Merchant Account Undefined");
                case 81: return ("اصلاحیه انتقال وجه انجام نمی‌شود", "Transfer Reversal Failed");
                case 82: return ("حساب متصل به پایانه نیست", "Account not linked");
                case 83: return ("صادرکننده کارت غیرفعال است", "Issuer Inactive");
                case 84: return ("شناسه واریز صحیح نیست", "Invalid Payment ID");
                case 85: return ("تراکنش صادرکننده نامعتبر", "Invalid Issuer Tx");
                case 86: return ("سازمان صادرکننده قبض نامعتبر", "Invalid Bill Org");
                case 87: return ("با بانک صادرکننده تماس بگیرید", "Contact Issuer Bank");
                case 88: return ("پایانه نامعتبر است", "Invalid Terminal");
                case 89: return ("بانک پذیرنده نامعتبر است", "Invalid Acquirer");
                case 90: return ("عملیات پایان روز کاری", "End of Day Processing");
                case 91: return ("صادرکننده در وضعیت عملیاتی نیست", "Issuer not operational");
                case 92: return ("MAC نادرست است", "Invalid MAC");
                case 93: return ("خطا در تطابق MAC", "MAC Mismatch");
                case 94: return ("تراکنش تکراری است", "Duplicate Transaction");
                case 95: return ("خطا در تطابق اطلاعات", "Data Mismatch");
                // MellatService sets its own texts for code 96 after a caught exception without
                // calling this method, so a terminal reply of 96 and a local failure show
                // different texts.
                case 96: return ("کلیدهای ارتباطی موجود نیست", "Keys Missing");
                case 97: return ("خطا در تطابق کلیدها", "Key Mismatch");
                case 98: return ("خطای سیستمی، دوباره سعی کنید", "System Error, Retry");
                case 99: return ("با پشتیبانی تماس بگیرید", "Contact Support");

                // In 101 to 104 the Persian text ends with a two-letter tag in parentheses that
                // the English text leaves out.
                case 101: return ("انصراف کاربر / عدم تایید داده (FU)", "User Cancelled / Data Mismatch");
                case 102: return ("خطای داخلی ترمینال (FD)", "Terminal Internal Error");
                // MellatService uses 103 when no connection can be opened. ExecuteTransactionAsync
                // with no stream takes both texts from here, while DoPaymentAsync and InquiryAsync
                // pass their own Persian text.
                case 103: return ("عدم ارتباط با مرکز (FA)", "Terminal-Center Connection Failed");
                case 104: return ("عدم دریافت پاسخ از مرکز (FF)", "No Response from Center");

                // Code 200 lies outside both other ranges, so a code from 105 to 199, or any code
                // above 200, reaches the default.
                case 200: return ("تایید تراکنش موفق بود", "Commit Successful");

                // Reached by 100, by 105 to 199, by values above 200 and by any negative value. A
                // request that got no reply bytes before its wait ended therefore shows "Unknown
                // Error".
                default: return ("خطای نامشخص", "Unknown Error");
            }
        }
    }
}
