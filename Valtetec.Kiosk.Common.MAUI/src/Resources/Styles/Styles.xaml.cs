using Microsoft.Maui.Controls;

namespace Valtetec.Kiosk.Common.MAUI.Resources.Styles;

public partial class Styles : ResourceDictionary
{
    /// <summary>
    /// Code-behind for the XAML dictionary; its markup defines every style entry.
    /// </summary>
    public Styles()
    {
        // Loads the markup; the dictionary stays empty unless this runs.
        InitializeComponent();
        // The styles built in code (Styles.cs) join the markup's entries.
        AddCodeStyles();
    }
}
