/*
 * Each button gets a new Styles dictionary as its Resources, and only then runs
 * InitializeComponent.
 */
using Valtetec.Kiosk.Common.MAUI.Resources.Styles;

namespace Valtetec.Kiosk.Common.MAUI.Controls;

public partial class Button : Microsoft.Maui.Controls.Button
{
	public Button()
    {
		this.Resources = new Styles();
		InitializeComponent();
    }
}
