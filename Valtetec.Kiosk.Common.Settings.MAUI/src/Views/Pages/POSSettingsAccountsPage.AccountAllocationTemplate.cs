/*
 * Builds the item template for each account allocation entry: a transparent Field card with a
 * header, a separator and a content area. The header pairs a title showing the item's Position
 * with a delete button that is shown only while the item's CanDelete is true. The button runs the
 * page view model's DeleteAccountItemCommand and passes the item itself. Sizes, padding and styles
 * come from GetResource, which checks the page's resources before the application's.
 */
using Valtetec.Kiosk.Common.Contracts;
using Valtetec.Kiosk.Common.MAUI;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.MAUI.Controls.Forms;
using Valtetec.Kiosk.Common.MAUI.Events;
using Valtetec.Kiosk.Common.MAUI.Extensions;
using Valtetec.Kiosk.Common.MAUI.Factories;
using Valtetec.Kiosk.Common.MAUI.Factories.Interfaces;
using Valtetec.Kiosk.Common.MAUI.Helpers;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.MAUI.ViewModels.Base;
using Valtetec.Kiosk.Common.Notification.Events;
using Valtetec.Kiosk.Common.Settings.MAUI.Core;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.Queries.Account;
using POS.Core.Common.Constants;
using Syncfusion.Maui.Inputs;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class POSSettingsAccountsPage : TabItem
{
    #region Fields

    private bool _allocationMethodsLoaded;

    #endregion

    #region Propeties

    /// <summary>
    /// Returns viewmodel as <see cref="POSSettingsAccountsPageViewModel"/> type
    /// </summary>
    public POSSettingsAccountsPageViewModel SettingsAccountsPageViewModel => (BindingContext as POSSettingsAccountsPageViewModel)!;

    #endregion

    #region Constructors

    public POSSettingsAccountsPage()
    {
        // Loads the page's XAML, including the page-level resources that GetResource searches
        // first.
        InitializeComponent();
    }

    #endregion

    #region Templates

    /// <summary>
    /// Builds the item template of an <see cref="AccountAllocationByDynamicForm"/>
    /// </summary>
    private DataTemplate CreateAccountAllocationTemplate()
    {
        // The factory runs once per realized item, so each entry gets its own view tree and its
        // own bindings.
        return new DataTemplate(() =>
        {
            var field = new Field
            {
                BackgroundColor = Colors.Transparent
            };

            var stack = new VerticalStackLayout
            {
                Spacing = 8,
                Padding = (Thickness)GetResource("p-5")
            };

            var header = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)
                }
            };

            var title = new Label
            {
                FontSize = (double)GetResource("Size-4"),
                FontFamily = "IRANSansXFA700"
            };
            title.SetBinding(Label.TextProperty, new Binding("Position", stringFormat: "حساب شماره {0}"));
            header.Children.Add(title);

            var deleteButton = new TouchableView();
            // The Auto column keeps the button at its natural width, while the Star column gives
            // the title the rest of the row.
            Grid.SetColumn(deleteButton, 1);
            // Binding to "." passes the whole item, so the command knows which entry to remove.
            deleteButton.SetBinding(TouchableView.CommandParameterProperty, new Binding("."));
            deleteButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanDelete"));
            // The item template's context is the item, so the command is taken from Root's
            // BindingContext, the page view model.
            deleteButton.SetBinding(TouchableView.CommandProperty, new Binding("BindingContext.DeleteAccountItemCommand", source: Root));
            deleteButton.Content = new Image
            {
                Source = ImageSource.FromFile("delete.png"),
                WidthRequest = 25,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start
            };
            header.Children.Add(deleteButton);
            stack.Children.Add(header);

            var separator = new BoxView
            {
                Style = (Style)GetResource("Separator")
            };
            stack.Children.Add(separator);

            var contentGrid = new Grid();
            // The ContentPresenter is the placeholder for the item's body below the separator.
            contentGrid.Children.Add(new ContentPresenter());
            stack.Children.Add(contentGrid);

            field.Content = stack;
            return field;
        });
    }

    /// <summary>
    /// Returns null when neither dictionary has the key, so the unboxing casts to Thickness or
    /// double at the call sites would throw.
    /// </summary>
    private object GetResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
            return value;

        // When Application.Current is null, value keeps the default left by the failed page
        // lookup.
        Application.Current?.Resources.TryGetValue(key, out value);
        return value!;
    }

    #endregion
}
