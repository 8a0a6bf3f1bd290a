/*
 * Backs a XAML resource dictionary, whose constructor loads the entries declared in markup.
 */
using Microsoft.Maui.Controls;

namespace Valtetec.Kiosk.Common.MAUI.Resources.Styles;

public partial class DesignTokens : ResourceDictionary
{
    public DesignTokens()
    {
        // Without this call the dictionary stays empty.
        InitializeComponent();
    }
}
