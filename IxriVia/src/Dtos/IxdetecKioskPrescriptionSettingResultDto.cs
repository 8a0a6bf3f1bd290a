/*
 * Plain data holder for kiosk prescription settings.
 */
using IxriVia.Enums;

namespace IxriVia.Dtos;

public class IxdetecKioskPrescriptionSettingResultDto
{
    /// <summary>
    /// Defaults to AutoPay, the enum's zero member, when not set.
    /// </summary>
    public HowSendToCashType PrescriptionHowSendDataToCash { get; set; }
    public int KioskCashId { get; set; }
    public int KioskUserId { get; set; }
    public bool LockPrescriptionAfterCashSave { get; set; }
    public string HowDrugName { get; set; } = "";
}
