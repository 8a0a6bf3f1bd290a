/*
 * Application information page whose code builds a row template for title/value items. Each row is
 * a two-column grid styled by resource keys. FindResource looks those keys up on the page first
 * and then on the running application.
 */
using Microsoft.Maui.Controls;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using Label = Microsoft.Maui.Controls.Label;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

/// <summary>
///  Interaction logic for ApplicationInformationPage.xaml
/// </summary>
public partial class ApplicationInformationPage : BaseContentPage<ApplicationInformationPageViewModel>
{
	public ApplicationInformationPage()
	{
		InitializeComponent();
	}

	private DataTemplate CreateInfoItemTemplate()
	{
		return new DataTemplate(() =>
		{
			var grid = new Grid
			{
				ColumnDefinitions =
				{
					new ColumnDefinition(GridLength.Auto),
					new ColumnDefinition(GridLength.Star)
				}
			};
			grid.SetValue(Grid.ColumnSpacingProperty, this.FindResource("Size-4"));
			grid.SetValue(Microsoft.Maui.Controls.Layout.PaddingProperty, this.FindResource("py-2"));

			var titleLabel = new Label();
			// Bound title text gets a trailing colon, so a Title of "Version" displays as
			// "Version:".
			titleLabel.SetBinding(Label.TextProperty, new Binding(nameof(InfoItem.Title), stringFormat: "{0}:"));
			titleLabel.SetValue(VisualElement.StyleProperty, this.FindResource("InfoTitleLabel"));
			grid.Children.Add(titleLabel);

			var valueLabel = new Label();
			// The title label stays in the default column 0, the auto-width column, and the value
			// takes column 1, which fills the remaining width.
			valueLabel.SetValue(Grid.ColumnProperty, 1);
			valueLabel.SetBinding(Label.TextProperty, new Binding(nameof(InfoItem.Value)));
			valueLabel.SetValue(VisualElement.StyleProperty, this.FindResource("InfoValueLabel"));
			grid.Children.Add(valueLabel);

			return grid;
		});
	}

	/// <summary>
	/// A page-level resource wins over an application resource with the same key. The method
	/// returns null when neither holds the key.
	/// </summary>
	private object FindResource(string key)
	{
		if (this.Resources != null && this.Resources.TryGetValue(key, out var value))
		{
			return value;
		}

		if (Microsoft.Maui.Controls.Application.Current != null && Microsoft.Maui.Controls.Application.Current.Resources.TryGetValue(key, out value))
		{
			return value;
		}

		return null;
	}
}
