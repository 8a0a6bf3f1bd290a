/*
 * Plain data holder for one drug row: several decimal prices, a float quantity and a name; it has
 * no behavior.
 */
namespace IxriVia.Dtos;

/// <summary>
/// BptCashDetailPrDetail
/// </summary>
public class IxdetecKioskCashDetailPrDetailDto
{
    public long Id { get; set; }
    public int RowId { get; set; }
    public long DrugId { get; set; }
    public decimal UnitPrice { get; set; }
    public decimal ExchangePrice { get; set; }
    public decimal YaranePrice { get; set; }
    public decimal SupportPrice { get; set; }
    public decimal DiscountPrice { get; set; }
    public float PresentQnt { get; set; }
    public bool Tahvil { get; set; }
    /// <summary>
    /// null! silences the nullable warning; the value stays null until assigned.
    /// </summary>
    public string DrugName { get; set; } = null!;
}
