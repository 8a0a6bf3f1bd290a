/*
 * Code-behind for the Styles resource dictionary; its constructor loads the resources declared in
 * the matching XAML.
 */
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Controls;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Resources.Styles;

public partial class Styles
    : ResourceDictionary
{
    public Styles()
    {
        InitializeComponent();
    }
}
