using System;
using System.Linq;

namespace Valtetec.Kiosk.Common.MAUI.Helpers;

/// <summary>
/// DeviceIdentifier provides an abstraction for generating a unique device identifier.
/// 
/// Cross-platform notes:
/// - Uses MAUI Preferences API for storing the device ID.
/// - Reads the last value from Preferences, or generates a new one if not found.
/// </summary>
public static class DeviceIdentifier
{
    private const string PREF_DEVICE_ID = "device_id";
    #region Methods
    /// <summary>
    /// Returns a unique device identifier by reading from or generating a new one.
    /// </summary>
    /// <returns>The unique device ID string.</returns>
    public static string GetDeviceId()
    {
        // Read the stored ID or generate a new one
        var id = Preferences.Get(PREF_DEVICE_ID, null);
        // The ID is generated once and stored; later calls return the stored value until the
        // preference is removed.
        if (string.IsNullOrEmpty(id))
        {
            id = GetCompositeDeviceId();
            Preferences.Set(PREF_DEVICE_ID, id);
        }
        return id;
    }
    #endregion

    #region Helpers
    /// <summary>
    /// Generate new device ID (a GUID)
    /// </summary>
    private static string GetCompositeDeviceId()
    {
        // Format "N" gives 32 hex digits with no hyphens.
        return Guid.NewGuid().ToString("N");
    }
    #endregion
}
