using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using Label = Microsoft.Maui.Controls.Label;
using Entry = Microsoft.Maui.Controls.Entry;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages {

    public partial class POSSettingsAccountsPage : TabItem {

        private sealed partial class AllocationByAmountTemplate {

            /// <summary>
            /// No owner is held; every resource is a dynamic resource and resolves from the tree
            /// the row joins.
            /// </summary>
            internal object LoadDataTemplate() {
                var ibanEntry = new Entry { Placeholder = "وارد کنید" };
                ibanEntry.SetBinding(Entry.TextProperty, new Binding(nameof(AccountAllocationByAmountForm.Iban), BindingMode.TwoWay));

                var ibanBadge = new Label {
                    VerticalOptions = LayoutOptions.Center,
                    Text = "IR",
                };
                Grid.SetColumn(ibanBadge, 1);
                // A dynamic resource applies once the label sits under a dictionary holding
                // "Badge". A missing key leaves the default style instead of throwing.
                ibanBadge.SetDynamicResource(VisualElement.StyleProperty, "Badge");

                var ibanGrid = new Grid {
                    ColumnDefinitions = {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto),
                    },
                };
                ibanGrid.Children.Add(ibanEntry);
                // The entry keeps column 0, the star column, and the badge takes the Auto column.
                ibanGrid.Children.Add(ibanBadge);

                var ibanField = new Field();
                ibanField.SetValue(Field.LabelProperty, "شماره شبا");
                ibanField.SetValue(ContentView.ContentProperty, ibanGrid);

                var amountEntry = new Entry {
                    Placeholder = "وارد کنید",
                    Keyboard = Keyboard.Numeric,
                };
                amountEntry.SetBinding(Entry.TextProperty, new Binding(nameof(AccountAllocationByAmountForm.Amount), BindingMode.TwoWay));

                var amountBadge = new Label {
                    VerticalOptions = LayoutOptions.Center,
                    Text = "ریال",
                };
                Grid.SetColumn(amountBadge, 1);
                amountBadge.SetDynamicResource(VisualElement.StyleProperty, "Badge");

                var amountGrid = new Grid {
                    ColumnDefinitions = {
                        new ColumnDefinition(GridLength.Star),
                        new ColumnDefinition(GridLength.Auto),
                    },
                };
                amountGrid.Children.Add(amountEntry);
                amountGrid.Children.Add(amountBadge);

                var amountField = new Field();
                // Row 1 puts the amount field under the account number field, which stays in row
                // 0.
                Grid.SetRow(amountField, 1);
                amountField.SetValue(Field.LabelProperty, "مبلغ تقسیم");
                amountField.SetValue(ContentView.ContentProperty, amountGrid);

                var layout = new Grid {
                    RowSpacing = 8d,
                    ColumnSpacing = 8d,
                    RowDefinitions = {
                        new RowDefinition(GridLength.Auto),
                        new RowDefinition(GridLength.Auto),
                    },
                };
                layout.Children.Add(ibanField);
                layout.Children.Add(amountField);

                var view = new ContentView();
                // The control template is set before the content, and the content is shown through
                // that template.
                view.SetDynamicResource(TemplatedView.ControlTemplateProperty, "BaseDynamicApportionTemplate");
                view.Content = layout;
                return view;
            }
        }
    }
}
