/*
 * Holds the kiosk type, management software, server address, credentials and an optional token.
 * Every setter is private, so ordinary outside code sets values only through the two constructors.
 */
using Valtetec.Kiosk.Common.Contracts.Enums;
using Valtetec.Kiosk.Domain.Entities.Settings;

namespace Valtetec.Kiosk.Application.DTOs.Settings;

/// <summary>
/// Kiosk connection settings, named like the domain KioskSettings so Mapster fills them.
/// </summary>
public class KioskSettingsDto
{
    public KioskType KioskType { get; private set; }
    public ManagementSoftwareType ManagementSoftwareType { get; private set; }
    public string BaseUrl { get; private set; } = string.Empty;
    public string UserName { get; private set; } = string.Empty;
    public string Password { get; private set; } = string.Empty;
    public TokenValues? Token { get; private set; }

    public KioskSettingsDto()
    {
    }

    /// <summary>
    /// Stores the setup choices as given, with no checks on empty strings, and leaves Token null.
    /// </summary>
    public KioskSettingsDto(KioskType selectedKioskType, ManagementSoftwareType selectedManagementSoftware, string serverAddress, string username, string password)
    {
        KioskType = selectedKioskType;
        ManagementSoftwareType = selectedManagementSoftware;
        BaseUrl = serverAddress;
        UserName = username;
        Password = password;
    }
}
