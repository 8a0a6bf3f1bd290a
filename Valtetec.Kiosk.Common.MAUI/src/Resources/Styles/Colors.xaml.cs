/*
 * Partial code-behind whose constructor loads the paired XAML resource dictionary's entries.
 */
namespace Valtetec.Kiosk.Common.MAUI.Resources.Styles;

public partial class Colors : ResourceDictionary
{
    public Colors()
    {
        InitializeComponent();
    }
}
