/*
 * Each grid gets a new Styles dictionary as Resources before InitializeComponent loads its markup.
 */
using Valtetec.Kiosk.Common.MAUI.Resources.Styles;

namespace Valtetec.Kiosk.Common.MAUI.Controls;

public partial class BottomActionsGrid : Grid
{
	public BottomActionsGrid()
	{
		Resources = new Styles();
		InitializeComponent();
	}
}
