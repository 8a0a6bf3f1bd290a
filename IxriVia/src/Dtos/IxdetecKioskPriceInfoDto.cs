namespace IxriVia.Dtos;

/// <summary>
/// A prescription's prices as the kiosk shows them. CurrentPayablePrice is what is still to pay:
/// the main price less the discount and less what has already been paid.
/// </summary>
public class IxdetecKioskPriceInfoDto
{
    public int PrescriptionId { get; set; }
    public string? PrescriptionPatientName { get; set; }
    public string? InsurePrescriptionTypeStr { get; set; }
    public decimal PrescriptionMainPrice { get; set; }
    public decimal TotalDiscountPrice { get; set; }
    public decimal PaidPrice { get; set; }
    public decimal CurrentPayablePrice { get; set; }
    public List<IxdetecKioskCashDetailPrDetailDto> PrDetails { get; set; } = [];
}
