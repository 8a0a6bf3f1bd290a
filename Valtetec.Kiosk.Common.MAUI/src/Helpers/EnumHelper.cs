/*
 * Holds ready-made, localized combo-box item lists for the kiosk type and management software
 * enums.
 */
using Valtetec.Kiosk.Common.Contracts.Enums;
using static Valtetec.Kiosk.Common.MAUI.Controls.ComboBox;
using Valtetec.Kiosk.Common.MAUI.Localization;

namespace Valtetec.Kiosk.Common.MAUI.Helpers
{
    public static class EnumHelper
    {
        /// <summary>
        /// Labels are looked up from Localization once, when EnumHelper is first accessed, and
        /// stored as plain strings, so they reflect the language active at that moment.
        /// </summary>
        public static List<ComboItem<KioskType>> KioskTypes = new List<ComboItem<KioskType>> {
            new ComboItem<KioskType>(KioskType.Micro, Localization.Localization.Instance["kiosk-type-micro"]),
            new ComboItem<KioskType>(KioskType.StandingKiosk, Localization.Localization.Instance["kiosk-type-standing-kiosk"]),
            new ComboItem<KioskType>(KioskType.WallKiosk, Localization.Localization.Instance["kiosk-type-wall-kiosk"])
        };

        public static List<ComboItem<ManagementSoftwareType>> ManagementSoftware = new List<ComboItem<ManagementSoftwareType>> {
            new ComboItem<ManagementSoftwareType>(ManagementSoftwareType.Manager, Localization.Localization.Instance["manager"]),
            new ComboItem<ManagementSoftwareType>(ManagementSoftwareType.Ts, Localization.Localization.Instance["total-solution"])
        };
    }
}
