/*
 * Groups the kiosk's type, management software, connection address, credentials and an optional
 * token.
 */
using Valtetec.Kiosk.Common.Contracts.Enums;

namespace Valtetec.Kiosk.Domain.Entities.Settings;

public class KioskSettings
{
    public KioskType KioskType { get; set; }
    public ManagementSoftwareType ManagementSoftwareType { get; set; }
    public string BaseUrl { get; set; } = string.Empty;
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// Nullable; it stays null until a token is assigned.
    /// </summary>
    public TokenValues? Token { get; set; }
}
