/*
 * Builds in code the item template that shows each InfoItem as one row of two equal-width columns,
 * with its title on the left and its value on the right.
 */
using Microsoft.Maui.Controls;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using Label = Microsoft.Maui.Controls.Label;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

public partial class ApplicationInformationPage : BaseContentPage<ApplicationInformationPageViewModel>
{
    /// <summary>
    /// Expression-bodied, so every read creates a new DataTemplate, whose factory builds a fresh
    /// grid for each item.
    /// </summary>
    private static DataTemplate InfoItemTemplate => new(() =>
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            }
        };

        var titleLabel = new Label();
        // The typed lambda binds to the item's InfoItem binding context rather than to a string
        // path.
        titleLabel.SetBinding(Label.TextProperty, static (InfoItem item) => item.Title);

        var valueLabel = new Label();
        valueLabel.SetBinding(Label.TextProperty, static (InfoItem item) => item.Value);

        grid.Add(titleLabel, 0, 0);
        grid.Add(valueLabel, 1, 0);

        return grid;
    });
}
