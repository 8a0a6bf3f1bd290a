/*
 * Pairs an ID with a display name for combo items, showing "-" when the name is null.
 */
using Syncfusion.Maui.Inputs;

namespace Valtetec.Kiosk.Common.MAUI.Controls
{
    public partial class ComboBox : SfComboBox
    {
        public sealed record ComboItem<TId>(TId ID, string Name)
        {
            public override string ToString()
            {
                return this.Name ?? "-";
            }
        }
    }

}
