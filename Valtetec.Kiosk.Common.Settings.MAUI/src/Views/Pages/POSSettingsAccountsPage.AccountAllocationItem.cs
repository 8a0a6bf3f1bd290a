/*
 * Builds, in code, the view for one account allocation row: a templated ContentView holding a grid
 * with a position label beside a numeric entry wrapped in a Field. The label binds to Position and
 * the entry binds two-way to Id, both against whatever binding context the view inherits.
 * Template, spacing and style come from GetStaticResource, which checks page resources before
 * application resources.
 */
using System.Collections.Generic;
using Microsoft.Maui.Controls;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using Label = Microsoft.Maui.Controls.Label;
using Entry = Microsoft.Maui.Controls.Entry;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

public partial class POSSettingsAccountsPage : global::Valtetec.Kiosk.Common.MAUI.Controls.TabItem
{
	/// <summary>
	/// Creates fresh controls on every call, so each row gets its own instances.
	/// </summary>
	private View LoadAccountAllocationItem()
	{
		var item = new ContentView();
		// The cast throws if the key holds a resource of another type.
		item.ControlTemplate = (ControlTemplate)GetStaticResource("BaseAccountItemTemplate");

		var layout = new Grid();
		layout.ColumnDefinitions = new ColumnDefinitionCollection(
			new ColumnDefinition(GridLength.Auto),
			new ColumnDefinition(GridLength.Star));
		layout.ColumnSpacing = (double)GetStaticResource("Size-4");

		var positionLabel = new Label();
		positionLabel.VerticalOptions = LayoutOptions.Center;
		positionLabel.SetBinding(Label.TextProperty, new Binding(nameof(AccountAllocationByPurchaseIdForm.Position)));
		positionLabel.Style = (Style)GetStaticResource("ItemPos");
		layout.Children.Add(positionLabel);

		var idField = new Field();
		idField.VerticalOptions = LayoutOptions.Center;
		// Column 1 is the Star column, so the field fills whatever width the auto-sized label
		// leaves.
		Grid.SetColumn(idField, 1);

		var idLayout = new Grid();
		idLayout.ColumnDefinitions = new ColumnDefinitionCollection(
			new ColumnDefinition(GridLength.Star),
			new ColumnDefinition(GridLength.Auto));

		var idEntry = new Entry();
		idEntry.SetBinding(Entry.TextProperty, new Binding(nameof(AccountAllocationByPurchaseIdForm.Id), BindingMode.TwoWay));
		idEntry.Placeholder = "ورود شناسه ۳۰ رقمی";
		idEntry.Keyboard = Keyboard.Numeric;
		idLayout.Children.Add(idEntry);

		idField.SetValue(ContentView.ContentProperty, idLayout);
		layout.Children.Add(idField);

		item.Content = layout;
		return item;
	}

	private object GetStaticResource(string key)
	{
		// A page-level key shadows an application-wide one, and a key found in neither throws
		// rather than returning null.
		if (Resources.TryGetValue(key, out var value))
			return value;
		if (Microsoft.Maui.Controls.Application.Current != null && Microsoft.Maui.Controls.Application.Current.Resources.TryGetValue(key, out value))
			return value;
		throw new KeyNotFoundException($"Static resource '{key}' was not found.");
	}
}
