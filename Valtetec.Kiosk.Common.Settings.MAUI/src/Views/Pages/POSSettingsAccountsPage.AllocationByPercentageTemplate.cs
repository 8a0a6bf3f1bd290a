/*
 * Builds the view for one percentage-allocation row. It is a ContentView that takes its control
 * template from a dynamic resource and wraps a two-column grid holding an IBAN entry and a
 * percentage entry. Each entry is two-way bound to AccountAllocationByPercentageForm and sits in
 * its own inner grid beside a badge label. No binding context is set here, so the bindings resolve
 * against whatever context the view receives.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using Label = Microsoft.Maui.Controls.Label;
using Entry = Microsoft.Maui.Controls.Entry;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

public partial class POSSettingsAccountsPage : TabItem {
    private sealed partial class AllocationByPercentageTemplate {
        internal object LoadDataTemplate() {
            ContentView view = new();
            // The template is looked up by key at runtime, and the view picks up the new template
            // if that resource changes.
            view.SetDynamicResource(TemplatedView.ControlTemplateProperty, "BaseDynamicApportionTemplate");

            // The Star column gives the IBAN field the remaining width, while the Auto column
            // sizes the percentage field to its content.
            Grid layout = new() {
                ColumnDefinitions = new ColumnDefinitionCollection() {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8
            };

            Field ibanField = new() {
                Label = "شماره شبا"
            };
            Grid ibanGrid = new() {
                ColumnDefinitions = new ColumnDefinitionCollection() {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            Entry ibanEntry = new() {
                Placeholder = "وارد کنید"
            };
            // The getter returns true alongside the value to mark it as available. The handler
            // tuple ties the binding to change notifications for the form's "Iban" property.
            ibanEntry.SetBinding(Entry.TextProperty, new TypedBinding<AccountAllocationByPercentageForm, string>(
                item => (item.Iban, true),
                (item, value) => item.Iban = value,
                new[] { new Tuple<Func<AccountAllocationByPercentageForm, object>, string>(item => item, "Iban") }) {
                Mode = BindingMode.TwoWay
            });
            ibanGrid.Children.Add(ibanEntry);
            Label ibanBadge = new() {
                VerticalOptions = LayoutOptions.Center,
                Text = "IR"
            };
            // Column 1 of the inner grid is Auto, so the badge sits after the entry, which
            // stretches across the Star column.
            Grid.SetColumn(ibanBadge, 1);
            ibanBadge.SetDynamicResource(VisualElement.StyleProperty, "Badge");
            ibanGrid.Children.Add(ibanBadge);
            ibanField.Content = ibanGrid;
            layout.Children.Add(ibanField);

            Field percentageField = new() {
                Label = "میزان تقسیم"
            };
            Grid.SetColumn(percentageField, 1);
            Grid percentageGrid = new() {
                ColumnDefinitions = new ColumnDefinitionCollection() {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };
            // MaxLength 2 limits input to two characters, so a value of 100 or more cannot be
            // typed here.
            Entry percentageEntry = new() {
                MaxLength = 2,
                Placeholder = "##",
                Keyboard = Keyboard.Numeric
            };
            // Binds the nullable int Percentage to the string Text property, using the same
            // handler pattern as the IBAN binding but keyed on "Percentage".
            percentageEntry.SetBinding(Entry.TextProperty, new TypedBinding<AccountAllocationByPercentageForm, int?>(
                item => (item.Percentage, true),
                (item, value) => item.Percentage = value,
                new[] { new Tuple<Func<AccountAllocationByPercentageForm, object>, string>(item => item, "Percentage") }) {
                Mode = BindingMode.TwoWay
            });
            percentageGrid.Children.Add(percentageEntry);
            Label percentageBadge = new() {
                VerticalOptions = LayoutOptions.Center,
                Text = "%"
            };
            Grid.SetColumn(percentageBadge, 1);
            percentageBadge.SetDynamicResource(VisualElement.StyleProperty, "Badge");
            percentageGrid.Children.Add(percentageBadge);
            percentageField.Content = percentageGrid;
            layout.Children.Add(percentageField);

            view.Content = layout;
            return view;
        }
    }
}
