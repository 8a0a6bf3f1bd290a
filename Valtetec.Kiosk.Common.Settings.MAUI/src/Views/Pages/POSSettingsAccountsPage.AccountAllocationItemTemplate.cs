/*
 * Builds in code the view for one row of an account allocation list, the same tree a XAML data
 * template would produce. Each call to LoadDataTemplate creates a fresh view: a ContentView using
 * a shared control template, holding a two-column grid with the form's position on the left and a
 * field on the right with an IBAN entry and a fixed badge. Every style, template and size comes
 * from FindResource, which looks in the owning page's resources first and then in the
 * application's.
 */
#pragma warning disable 1591
namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages
{
	public partial class POSSettingsAccountsPage : global::Valtetec.Kiosk.Common.MAUI.Controls.TabItem
	{
		private sealed class AccountAllocationItemTemplate
		{
			/// <summary>
			/// Used only by FindResource, as the first dictionary searched.
			/// </summary>
			private readonly POSSettingsAccountsPage owner;

			public AccountAllocationItemTemplate(POSSettingsAccountsPage owner)
			{
				this.owner = owner;
			}

			/// <summary>
			/// Bindings get no source here, so they resolve against the
			/// AccountAllocationByIndexForm set as the row's BindingContext.
			/// </summary>
			internal object LoadDataTemplate()
			{
				global::Microsoft.Maui.Controls.ContentView itemView = new global::Microsoft.Maui.Controls.ContentView();
				itemView.ControlTemplate = (global::Microsoft.Maui.Controls.ControlTemplate)FindResource("BaseAccountItemTemplate");

				global::Microsoft.Maui.Controls.Grid rowGrid = new global::Microsoft.Maui.Controls.Grid();
				rowGrid.ColumnDefinitions = new global::Microsoft.Maui.Controls.ColumnDefinitionCollection(
					new global::Microsoft.Maui.Controls.ColumnDefinition(global::Microsoft.Maui.GridLength.Auto),
					new global::Microsoft.Maui.Controls.ColumnDefinition(global::Microsoft.Maui.GridLength.Star));
				// Size-4 must resolve to a double: the unboxing cast throws if the lookup returns
				// null.
				rowGrid.ColumnSpacing = (double)FindResource("Size-4");

				global::Microsoft.Maui.Controls.Label indexLabel = new global::Microsoft.Maui.Controls.Label();
				indexLabel.VerticalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center;
				indexLabel.SetBinding(global::Microsoft.Maui.Controls.Label.TextProperty,
					static (global::Valtetec.Kiosk.Common.Settings.MAUI.ViewModels.AccountAllocationByIndexForm form) => form.Position);
				indexLabel.Style = (global::Microsoft.Maui.Controls.Style)FindResource("ItemPos");
				rowGrid.Children.Add(indexLabel);

				global::Valtetec.Kiosk.Common.MAUI.Controls.Field ibanField = new global::Valtetec.Kiosk.Common.MAUI.Controls.Field();
				ibanField.VerticalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center;
				// Column 1 is the Star column, so the field takes all width left after the
				// position label.
				global::Microsoft.Maui.Controls.Grid.SetColumn(ibanField, 1);

				// Star then Auto lets the entry stretch while the badge keeps its natural width.
				global::Microsoft.Maui.Controls.Grid fieldGrid = new global::Microsoft.Maui.Controls.Grid();
				fieldGrid.ColumnDefinitions = new global::Microsoft.Maui.Controls.ColumnDefinitionCollection(
					new global::Microsoft.Maui.Controls.ColumnDefinition(global::Microsoft.Maui.GridLength.Star),
					new global::Microsoft.Maui.Controls.ColumnDefinition(global::Microsoft.Maui.GridLength.Auto));

				global::Microsoft.Maui.Controls.Entry ibanEntry = new global::Microsoft.Maui.Controls.Entry();
				// TwoWay, so edits in the field reach the form's Iban.
				ibanEntry.SetBinding(global::Microsoft.Maui.Controls.Entry.TextProperty,
					static (global::Valtetec.Kiosk.Common.Settings.MAUI.ViewModels.AccountAllocationByIndexForm form) => form.Iban,
					mode: global::Microsoft.Maui.Controls.BindingMode.TwoWay);
				fieldGrid.Children.Add(ibanEntry);

				global::Microsoft.Maui.Controls.Label countryBadge = new global::Microsoft.Maui.Controls.Label();
				// Literal text, not bound, so it is the same on every row.
				countryBadge.Text = "IR";
				global::Microsoft.Maui.Controls.Grid.SetColumn(countryBadge, 1);
				countryBadge.VerticalOptions = global::Microsoft.Maui.Controls.LayoutOptions.Center;
				countryBadge.Style = (global::Microsoft.Maui.Controls.Style)FindResource("Badge");
				fieldGrid.Children.Add(countryBadge);

				ibanField.Content = fieldGrid;
				rowGrid.Children.Add(ibanField);
				itemView.Content = rowGrid;
				return itemView;
			}

			private object FindResource(string key)
			{
				// Page resources are checked first, so a page key overrides an application key of
				// the same name.
				if (owner != null && owner.Resources != null && owner.Resources.TryGetValue(key, out object pageValue))
				{
					return pageValue;
				}
				if (global::Microsoft.Maui.Controls.Application.Current != null
					&& global::Microsoft.Maui.Controls.Application.Current.Resources.TryGetValue(key, out object appValue))
				{
					return appValue;
				}
				// A null result leaves the reference-type casts above unset rather than failing.
				return null;
			}
		}
	}
}
#pragma warning restore 1591
