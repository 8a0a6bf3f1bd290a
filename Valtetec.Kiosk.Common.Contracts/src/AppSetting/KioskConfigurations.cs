using System.Collections.Generic;

namespace Valtetec.Kiosk.Common.Contracts.AppSetting;

/// <summary>
/// Holds all kiosk settings that should fit into database table
/// </summary>
public class KioskConfigurations
{
    /// <summary>
    /// Persian defaults are used for the receipt and messages until settings override them.
    /// </summary>
    public string LocationName { get; init; } = "داروخانه مرکزی";
    /// <summary>
    /// Each subtitle is printed as its own line under the location name.
    /// </summary>
    public List<string> ReceiptSubtitles { get; init; } = [
        @"طراحی و راه‌اندازی سیستم‌های فروش سلف سرویس",
        "Powered by Valtetec.example"
    ];
    public string DefaultSuccessMessage { get; init; } = "پرداخت با موفقیت انجام شد";
    public string DefaultFailureMessage { get; init; } = "لطفا برای تکمیل پرداخت به صندوق مراجعه کنید";
}
