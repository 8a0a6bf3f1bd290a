/*
 * Builds the Styles object by loading the content defined in its markup.
 */
namespace Valtetec.Kiosk.Common.MAUI.Resources.Styles;

public partial class Styles
{
    public Styles()
    {
        InitializeComponent();
    }
}
