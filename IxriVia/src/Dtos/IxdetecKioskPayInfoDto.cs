/*
 * Plain data holder for one payment record.
 */
using IxriVia.Enums;

namespace IxriVia.Dtos;

public class IxdetecKioskPayInfoDto
{
    public int Id { get; set; }
    public long CashDetailId { get; set; }
    public int PayType { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Defaults to local time at construction, not at save.
    /// </summary>
    public DateTime LogDate { get; set; } = DateTime.Now;
    public long PosId { get; set; }
    public int? PocketTypeId { get; set; }
}
