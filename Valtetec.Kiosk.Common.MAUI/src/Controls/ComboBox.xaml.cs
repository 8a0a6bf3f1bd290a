/*
 * Syncfusion SfComboBox subclass that gives each instance a new Styles dictionary as Resources
 * before InitializeComponent runs.
 */
using Microsoft.Maui.Controls;
using Valtetec.Kiosk.Common.MAUI.Resources.Styles;
using Syncfusion.Maui.Inputs;

namespace Valtetec.Kiosk.Common.MAUI.Controls;

public partial class ComboBox : SfComboBox
{
	public ComboBox()
	{
		Resources = new Styles();
		InitializeComponent();
	}
}
