namespace IxriVia.Enums;

/// <summary>
/// نحوه ارسال اطلاعات به صندوق
/// 
/// </summary>
public enum HowSendToCashType
{
    /// <summary>
    /// پرداخت اتوماتیک
    /// نحوه ارسال صندوق : مستقیم
    /// نحوه سیستم صندوق : جدید
    /// 
    /// </summary>
    AutoPay,
    /// <summary>
    /// ارسال اطلاعات به صندوق
    /// نحوه سیستم صندوق: جدید
    /// 
    /// </summary>
    SendToCash,
    /// <summary>
    ///  ارسال به صندوق ۱
    /// نحوه سیستم صندوق: قدیمی
    ///    
    /// </summary>
    SendToCash1,
    /// <summary>
    /// عدم ارسال اطلاعات به صندوق
    /// 
    /// نحوه ارسال صندوق : منتفی
    /// </summary>
    DontSendToCash = 4,


}
