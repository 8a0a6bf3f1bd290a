/*
 * Builds in code the view for one list item: a vertical stack holding a grid whose first column
 * has a content presenter and whose other two columns hold a delete button and an add button. Each
 * button's visibility binds to a flag on the item, but its command binds through the element named
 * "Root", so the commands come from that element's binding context. Brushes and the corner radius
 * are looked up in the root's resources first, then in the application's.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

public partial class POSSettingsAccountsPage : TabItem
{
    private sealed partial class AccountItemTemplate
    {
        /// <summary>
        /// RootReference and StaticResource both work through this object, so it should be an
        /// Element or VisualElement for them to return anything.
        /// </summary>
        private readonly object root;

        public AccountItemTemplate(object root) => this.root = root;

        internal object LoadDataTemplate()
        {
            var pageDetailsTemplate = new VerticalStackLayout
            {
                Spacing = 8d
            };

            // The star column takes the leftover width, and the two Auto columns shrink to fit the
            // buttons.
            var grid = new Grid
            {
                ColumnSpacing = 8d,
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto))
            };

            var presenter = new ContentPresenter();
            Grid.SetColumn(presenter, 0);
            grid.Children.Add(presenter);

            var deleteButton = new TouchableView
            {
                WidthRequest = 57d,
                Content = new Image
                {
                    VerticalOptions = LayoutOptions.Center,
                    Source = ImageSource.FromFile("delete.png"),
                    HeightRequest = 25d,
                    WidthRequest = 25d
                }
            };
            Grid.SetColumn(deleteButton, 1);
            deleteButton.SetBinding(VisualElement.IsVisibleProperty, nameof(BaseAccountAllocationItemForm.CanDelete));
            deleteButton.SetBinding(TouchableView.CommandProperty, new Binding("BindingContext.DeleteAccountItemCommand", source: RootReference));
            // The "." path passes the item itself, so the delete command receives the item to
            // remove.
            deleteButton.SetBinding(TouchableView.CommandParameterProperty, new Binding("."));
            grid.Children.Add(deleteButton);

            var addButton = new TouchableView
            {
                Content = new Border
                {
                    WidthRequest = 57d,
                    HeightRequest = 57d,
                    Stroke = new SolidColorBrush((Microsoft.Maui.Graphics.Color)StaticResource("NewblueLight100")),
                    BackgroundColor = (Microsoft.Maui.Graphics.Color)StaticResource("NewblueLight10"),
                    StrokeShape = new RoundRectangle
                    {
                        CornerRadius = (double)StaticResource("Radius-md")
                    },
                    Content = new Image
                    {
                        VerticalOptions = LayoutOptions.Center,
                        Source = ImageSource.FromFile("plus.png"),
                        HeightRequest = 25d,
                        WidthRequest = 25d
                    }
                }
            };
            Grid.SetColumn(addButton, 2);
            addButton.SetBinding(VisualElement.IsVisibleProperty, nameof(BaseAccountAllocationItemForm.CanAdd));
            // Unlike delete, add gets no command parameter.
            addButton.SetBinding(TouchableView.CommandProperty, new Binding("BindingContext.AddAccountItemCommand", source: RootReference));
            grid.Children.Add(addButton);

            pageDetailsTemplate.Children.Add(grid);
            return pageDetailsTemplate;
        }

        /// <summary>
        /// This searches the root's name scope and yields null when root is not an Element or has
        /// no "Root".
        /// </summary>
        private object RootReference => (root as Element)?.FindByName("Root");

        private object StaticResource(string key)
        {
            object value = null;
            // A page resource wins over an application resource with the same key.
            if (root is VisualElement page && page.Resources.TryGetValue(key, out value))
            {
                return value;
            }

            // If the key is found in neither dictionary, or there is no current application, the
            // result is null.
            Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out value);
            return value;
        }
    }
}
