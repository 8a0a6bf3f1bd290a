/*
 * Builds, in code, the item template for a list of IBAN account rows, and defines the page
 * constructor that sets up its view model, resources and theme. Each templated row shows the
 * item's position beside an entry bound two-way to its IBAN, inside a shared account-item control
 * template. Styles, spacing and that control template come from FindResource, which checks the
 * page's resources before the application's.
 */
#pragma warning disable CS0105
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui;
using Syncfusion.Maui.Inputs;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using MediatR;
using Valtetec.Kiosk.Application.Exceptions;
using Valtetec.Kiosk.Application.Models.Filters;
using Valtetec.Kiosk.Common.Contracts.ApiManager.RestAPI.Request;
using Valtetec.Kiosk.Common.Contracts.ApiManager.RestAPI.Response;
using Valtetec.Kiosk.Common.Contracts.ApiManager.RestAPI.Response.Settings;
using Valtetec.Kiosk.Common.Contracts.Dtos.POSSubSystems.Shared;
using Valtetec.Kiosk.Common.Contracts.Dtos.POSSubSystems.Shared.Responses;
using Valtetec.Kiosk.Common.Contracts.Dtos.POSSubSystems.Shared.Responses.Settings;
using Valtetec.Kiosk.Common.MAUI.Common;
using Valtetec.Kiosk.Common.MAUI.Controls;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using CommunityToolkit.Maui.Views;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using Microsoft.Extensions.Logging;
using Valtetec.Kiosk.Common.MAUI.ViewModels;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;


public partial class POSSettingsAccountsPage : TabItem
{
    /// <summary>
    /// The view model is assigned before InitializeComponent, so it is already the binding source
    /// while the XAML is built; the page then copies the application's current theme.
    /// </summary>
    public POSSettingsAccountsPage() { BindingContext = new SettingsAccountPageViewModel(); InitializeComponent();; CommonResourcesLoader.EnsureLoaded(); this.RequestedTheme = Microsoft.Maui.Controls.Application.Current.RequestedTheme; }

    private DataTemplate CreateIbanAccountItemTemplate()
    {
        // The factory runs for each realized item, so every row gets its own controls, and the
        // source-less bindings resolve against that row's BindingContext.
        return new DataTemplate(() =>
        {
            var positionLabel = new Label { Style = (Style)FindResource("ItemPos") };
            positionLabel.SetBinding(Label.TextProperty, new Binding(nameof(AccountAllocationByIbanForm.Position)));

            var ibanEntry = new Entry { Placeholder = "ورود شماره حساب" };
            // TwoWay writes the user's typing back to the row's Iban property.
            ibanEntry.SetBinding(Entry.TextProperty, new Binding(nameof(AccountAllocationByIbanForm.Iban), BindingMode.TwoWay));

            var ibanField = new Valtetec.Kiosk.Common.MAUI.Controls.Field
            {
                VerticalOptions = LayoutOptions.Center,
                Content = ibanEntry
            };
            // Column 1 is the star column, so the field takes all width left after the auto-sized
            // position label in column 0.
            Grid.SetColumn(ibanField, 1);

            // "Size-4" must hold a boxed double; if FindResource returns null, the unboxing cast
            // throws when a row is created.
            var itemGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = (double)FindResource("Size-4")
            };
            itemGrid.Children.Add(positionLabel);
            itemGrid.Children.Add(ibanField);

            return new ContentView
            {
                ControlTemplate = (ControlTemplate)FindResource("BaseAccountItemTemplate"),
                Content = itemGrid
            };
        });
    }

    /// <summary>
    /// Returns null when neither dictionary has the key, and callers cast the result without
    /// checking.
    /// </summary>
    private object FindResource(string key)
    {
        if (Resources != null && Resources.TryGetValue(key, out var value))
            return value;
        // With no current Application, the conditional access yields null, and the comparison with
        // true treats that as not found.
        if (Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(key, out value) == true)
            return value;
        return null;
    }

}
