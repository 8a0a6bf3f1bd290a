/*
 * Label subclass that assigns a new Styles dictionary to Resources ahead of InitializeComponent.
 */
using Valtetec.Kiosk.Common.MAUI.Resources.Styles;

namespace Valtetec.Kiosk.Common.MAUI.Controls;

public partial class Label : Microsoft.Maui.Controls.Label
{
	public Label()
	{
		Resources = new Styles();
		InitializeComponent();
	}
}
