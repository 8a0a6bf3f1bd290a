/*
 * MAUI RadioButton subclass that assigns a new Styles instance to ResourceDictionary and then
 * calls InitializeComponent.
 */
using Valtetec.Kiosk.Common.MAUI.Resources.Styles;

namespace Valtetec.Kiosk.Common.MAUI.Controls;

public partial class RadioButton :
    Microsoft.Maui.Controls.RadioButton
{
    public RadioButton()
    {
        ResourceDictionary = new Styles();
        InitializeComponent();
    }
}
