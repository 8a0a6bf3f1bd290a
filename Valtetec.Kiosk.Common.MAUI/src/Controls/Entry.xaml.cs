/*
 * Entry subclass that assigns a new Styles dictionary to Resources before calling
 * InitializeComponent.
 */
using Valtetec.Kiosk.Common.MAUI.Resources.Styles;

namespace Valtetec.Kiosk.Common.MAUI.Controls;

public partial class Entry : Microsoft.Maui.Controls.Entry
{
	public Entry()
	{
		this.Resources = new Styles();
		InitializeComponent();
	}
}
