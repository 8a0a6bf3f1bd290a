/*
 * Plain data holder for a POS terminal's connection settings; every field except ID is nullable,
 * so unset values stay null.
 */
namespace IxriVia.Dtos;

public class IxdetecKioskPosInfoDto
{
    public long ID { get; set; }
    public string? PosName { get; set; }
    public bool? IsActivePos { get; set; }
    public string? PortName { get; set; }
    public string? BaudRate { get; set; }
    public int? ProviderID { get; set; }
    public string? LanIp { get; set; }
    public string? TerminalNo { get; set; }
    public string? AlroliaReg { get; set; }
}
