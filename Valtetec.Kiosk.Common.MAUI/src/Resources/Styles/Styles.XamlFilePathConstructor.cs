/*
 * Code-behind for a XAML resource dictionary, whose constructor calls InitializeComponent to load
 * the styles from the linked XAML file.
 */
using Microsoft.Maui.Controls.Shapes;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Microsoft.Maui.Controls.Xaml;
using Syncfusion.Maui.Inputs;

namespace Valtetec.Kiosk.Common.MAUI.Resources.Styles;

[XamlFilePath("Resources\\Styles\\Styles.xaml")]
public partial class Styles : ResourceDictionary
{
    public Styles()
    {
        InitializeComponent();
    }
}
