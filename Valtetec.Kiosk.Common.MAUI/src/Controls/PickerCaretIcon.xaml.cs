/*
 * Image subclass that installs a new Styles dictionary as its Resources before InitializeComponent
 * runs.
 */
using Valtetec.Kiosk.Common.MAUI.Resources.Styles;

namespace Valtetec.Kiosk.Common.MAUI.Controls;

public partial class PickerCaretIcon : Microsoft.Maui.Controls.Image
{
	public PickerCaretIcon()
	{
		Resources = new Styles();
		InitializeComponent();
	}
}
