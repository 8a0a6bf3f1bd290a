/*
 * Builds the application-information page in code. It first registers page-local card and label
 * styles, then assembles a scrolling stack of three cards. Their labels, info list, progress bar
 * and panel visibility are bound by property name to the view model. Resource lookups check the
 * page's dictionary before the application's, so the styles must exist before any view reads them.
 * Each of the four update-state panels is shown by its own boolean flag.
 */
using System.Collections.Generic;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.MAUI.Localization;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Controls;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using GridLength = Microsoft.Maui.GridLength;
using Label = Microsoft.Maui.Controls.Label;
using Button = Microsoft.Maui.Controls.Button;
using FlowDirection = Microsoft.Maui.FlowDirection;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

public partial class ApplicationInformationPage : BaseContentPage<ApplicationInformationPageViewModel>
{
    /// <summary>
    /// Resources is assigned first because every later lookup of InfoCard, InfoTitleLabel and the
    /// other styles reads it; moving it later would throw KeyNotFoundException.
    /// </summary>
    private void InitializeComponent()
    {
        Resources = new ResourceDictionary
        {
            {
                "InfoCard",
                new Style(typeof(Border))
                {
                    Setters =
                    {
                        new Setter
                        {
                            Property = Border.PaddingProperty,
                            Value = LookupStaticResource("p-6"),
                        },
                        new Setter
                        {
                            Property = VisualElement.BackgroundColorProperty,
                            Value = Colors.White,
                        },
                        new Setter
                        {
                            Property = Border.StrokeProperty,
                            Value = LookupStaticResource("GreyLight10"),
                        },
                        new Setter
                        {
                            Property = Border.StrokeShapeProperty,
                            Value = new RoundRectangle
                            {
                                CornerRadius = new CornerRadius(18),
                            },
                        },
                    },
                }
            },
            {
                "SectionTitle",
                new Style(typeof(Label))
                {
                    Setters =
                    {
                        new Setter
                        {
                            Property = Label.FontFamilyProperty,
                            Value = "IRANSansXFA700",
                        },
                        new Setter
                        {
                            Property = Label.FontSizeProperty,
                            Value = LookupStaticResource("Text-xl"),
                        },
                        new Setter
                        {
                            Property = Label.TextColorProperty,
                            Value = LookupStaticResource("GreyDark10"),
                        },
                    },
                }
            },
            {
                "BodyLabel",
                new Style(typeof(Label))
                {
                    Setters =
                    {
                        new Setter
                        {
                            Property = Label.FontFamilyProperty,
                            Value = "IRANSansXFA400",
                        },
                        new Setter
                        {
                            Property = Label.FontSizeProperty,
                            Value = LookupStaticResource("Text-sm"),
                        },
                        new Setter
                        {
                            Property = Label.LineHeightProperty,
                            Value = 1.5,
                        },
                        new Setter
                        {
                            Property = Label.TextColorProperty,
                            Value = LookupStaticResource("GreyDark25"),
                        },
                    },
                }
            },
            {
                "InfoTitleLabel",
                new Style(typeof(Label))
                {
                    Setters =
                    {
                        new Setter
                        {
                            Property = Label.FontFamilyProperty,
                            Value = "IRANSansXFA500",
                        },
                        new Setter
                        {
                            Property = Label.FontSizeProperty,
                            Value = LookupStaticResource("Text-sm"),
                        },
                        new Setter
                        {
                            Property = Label.TextColorProperty,
                            Value = LookupStaticResource("GreyLight75"),
                        },
                        new Setter
                        {
                            Property = Label.VerticalTextAlignmentProperty,
                            Value = TextAlignment.Center,
                        },
                    },
                }
            },
            {
                "InfoValueLabel",
                new Style(typeof(Label))
                {
                    Setters =
                    {
                        new Setter
                        {
                            Property = Label.FontFamilyProperty,
                            Value = "IRANSansXFA700",
                        },
                        new Setter
                        {
                            Property = Label.FontSizeProperty,
                            Value = LookupStaticResource("Text-sm"),
                        },
                        new Setter
                        {
                            Property = Label.TextColorProperty,
                            Value = LookupStaticResource("GreyDark10"),
                        },
                        new Setter
                        {
                            Property = Label.HorizontalTextAlignmentProperty,
                            Value = TextAlignment.End,
                        },
                        new Setter
                        {
                            Property = Label.LineBreakModeProperty,
                            Value = LineBreakMode.NoWrap,
                        },
                        new Setter
                        {
                            Property = Label.VerticalTextAlignmentProperty,
                            Value = TextAlignment.Center,
                        },
                    },
                }
            },
            {
                "VersionBadgeLabel",
                new Style(typeof(Label))
                {
                    Setters =
                    {
                        new Setter
                        {
                            Property = Label.FontFamilyProperty,
                            Value = "IRANSansXFA700",
                        },
                        new Setter
                        {
                            Property = Label.FontSizeProperty,
                            Value = LookupStaticResource("Text-lg"),
                        },
                        new Setter
                        {
                            Property = Label.TextColorProperty,
                            Value = LookupStaticResource("NewblueLight100"),
                        },
                        new Setter
                        {
                            Property = Label.PaddingProperty,
                            Value = new Thickness(18, 10),
                        },
                        new Setter
                        {
                            Property = VisualElement.BackgroundColorProperty,
                            Value = Color.FromArgb("#DCE3F4"),
                        },
                    },
                }
            },
        };

        SetValue(Page.TitleProperty, Translate("ApplicationInformationPage"));

        var pageLayout = new SettingsPageLayout
        {
            Variant = SettingsHeaderVariant.Sub,
        };
        pageLayout.SetValue(SettingsPageLayout.TitleProperty, Translate("ApplicationInformationPage"));

        pageLayout.Content = new ScrollView
        {
            Padding = (Thickness)LookupStaticResource("p-4"),

            Content = new VerticalStackLayout
            {
                Spacing = (double)LookupStaticResource("Size-6"),

                Children =
                {
                    // ApplicationInformations
                    new Border
                    {
                        Style = (Style)LookupStaticResource("InfoCard"),

                        Content = new VerticalStackLayout
                        {
                            Spacing = (double)LookupStaticResource("Size-6"),

                            Children =
                            {
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitionCollection
                                    {
                                        new ColumnDefinition(GridLength.Auto),
                                        new ColumnDefinition(GridLength.Star),
                                        new ColumnDefinition(GridLength.Auto),
                                    },

                                    ColumnSpacing = 18,

                                    Children =
                                    {
                                        new Image
                                        {
                                            Source = ImageSource.FromFile("valtetec_printer.png"),
                                            WidthRequest = 74,
                                            HeightRequest = 74,
                                        },

                                        PlaceInColumn(new VerticalStackLayout
                                        {
                                            VerticalOptions = LayoutOptions.Center,
                                            Spacing = 6,

                                            Children =
                                            {
                                                new HorizontalStackLayout
                                                {
                                                    VerticalOptions = LayoutOptions.Center,

                                                    Children =
                                                    {
                                                        new Label
                                                        {
                                                            Text = "نرم\u200Cافزار",
                                                            FontFamily = "IRANSansXFA700",
                                                            FontSize = (double)LookupStaticResource("Text-base"),
                                                            TextColor = (Color)LookupStaticResource("GreyDark10"),
                                                        },
                                                        BindTo(new Label
                                                        {
                                                            FontFamily = "IRANSansXFA700",
                                                            FontSize = (double)LookupStaticResource("Text-base"),
                                                            TextColor = (Color)LookupStaticResource("GreyDark10"),
                                                        }, Label.TextProperty, nameof(ApplicationInformationPageViewModel.ApplicationName)),
                                                    },
                                                },
                                                BindTo(new Label
                                                {
                                                    FontSize = (double)LookupStaticResource("Text-sm"),
                                                    TextColor = (Color)LookupStaticResource("GreyLight75"),
                                                }, Label.TextProperty, nameof(ApplicationInformationPageViewModel.ApplicationDescription)),
                                            },
                                        }, 1),

                                        PlaceInColumn(new Image
                                        {
                                            Source = ImageSource.FromFile("valtetec_logo.png"),
                                            WidthRequest = 74,
                                            HeightRequest = 74,
                                            VerticalOptions = LayoutOptions.Start,
                                        }, 2),
                                    },
                                },
                                new BoxView
                                {
                                    HeightRequest = 1,
                                    BackgroundColor = Color.FromArgb("#d1d4cc"),
                                },
                                BindTo(new CollectionView
                                {
                                    SelectionMode = SelectionMode.None,
                                    ItemTemplate = new DataTemplate(() => {
                                        var grid = new Grid
                                        {
                                            ColumnDefinitions = new ColumnDefinitionCollection
                                            {
                                                new ColumnDefinition(GridLength.Auto),
                                                new ColumnDefinition(GridLength.Star),
                                            },
                                        };
                                        var title = new Label
                                        {
                                            Style = (Style)LookupStaticResource("InfoTitleLabel"),
                                        };

                                        title.SetBinding(Label.TextProperty, new Binding("Title"));
                                        var value = new Label
                                        {
                                            Style = (Style)LookupStaticResource("InfoValueLabel"),
                                        };
                                        Grid.SetColumn(value, 1);

                                        value.SetBinding(Label.TextProperty, new Binding("Value"));
                                        grid.Children.Add(title);
                                        grid.Children.Add(value);
                                        return grid;
                                    }),
                                }, ItemsView.ItemsSourceProperty, nameof(ApplicationInformationPageViewModel.Informations)),

                                // UpToDate
                                BindTo(new Border
                                {
                                    BackgroundColor = (Color)LookupStaticResource("SuccessLight16"),
                                    StrokeThickness = 0,
                                    Padding = new Thickness(18),
                                    StrokeShape = new RoundRectangle
                                    {
                                        CornerRadius = new CornerRadius(14, 14, 14, 14),
                                    },

                                    Content = new HorizontalStackLayout
                                    {
                                        HorizontalOptions = LayoutOptions.Center,
                                        Spacing = 10,

                                        Children =
                                        {
                                            new Image
                                            {
                                                Source = ImageSource.FromFile("check_circle.png"),
                                                WidthRequest = 25,
                                            },
                                            new Label
                                            {
                                                Text = "اپلیکیشن به روز است",
                                                FontFamily = "IRANSansXFA700",
                                                FontSize = 18,
                                                TextColor = (Color)LookupStaticResource("SuccessLight100"),
                                            },
                                        },
                                    },
                                }, VisualElement.IsVisibleProperty, nameof(ApplicationInformationPageViewModel.IsUpToDate)),

                                // UpdateAvailable
                                BindTo(new VerticalStackLayout
                                {
                                    Spacing = 14,

                                    Children =
                                    {
                                        CreateNewVersionRow(),
                                        new Button
                                        {
                                            Style = (Style)LookupStaticResource("Button.Outline"),
                                            BorderColor = (Color)LookupStaticResource("NewblueLight100"),
                                            BorderWidth = 2,
                                            TextColor = (Color)LookupStaticResource("NewblueLight100"),
                                            BackgroundColor = Colors.Transparent,
                                            Text = "دانلود نسخه جدید",
                                        },
                                    },
                                }, VisualElement.IsVisibleProperty, nameof(ApplicationInformationPageViewModel.IsUpdateAvailable)),

                                // UpdateDownloaded
                                BindTo(new VerticalStackLayout
                                {
                                    Spacing = 14,

                                    Children =
                                    {
                                        CreateNewVersionRow(),
                                        new Button
                                        {
                                            Style = (Style)LookupStaticResource("Button.Secondary"),
                                            Text = "نصب نسخه جدید",
                                        },
                                    },
                                }, VisualElement.IsVisibleProperty, nameof(ApplicationInformationPageViewModel.IsUpdateDownloaded)),

                                // UpdateDownloading
                                BindTo(new VerticalStackLayout
                                {
                                    Spacing = 14,

                                    Children =
                                    {
                                        CreateNewVersionRow(),
                                        new Border
                                        {
                                            Padding = new Thickness(0),
                                            Stroke = (Color)LookupStaticResource("NewblueLight100"),
                                            StrokeThickness = 2,
                                            BackgroundColor = Colors.White,
                                            StrokeShape = new RoundRectangle
                                            {
                                                CornerRadius = new CornerRadius(18, 18, 18, 18),
                                            },

                                            Content = new Grid
                                            {
                                                HeightRequest = 82,
                                                FlowDirection = FlowDirection.LeftToRight,

                                                Children =
                                                {
                                                    // UpdateProgress
                                                    BindTo(new ProgressBar
                                                    {
                                                        ProgressColor = (Color)LookupStaticResource("NewblueLight100"),
                                                        BackgroundColor = Colors.Transparent,
                                                        ScaleY = 9,
                                                        VerticalOptions = LayoutOptions.Center,
                                                        Margin = new Thickness(16, 0),
                                                    }, ProgressBar.ProgressProperty, nameof(ApplicationInformationPageViewModel.DownloadProgress)),

                                                    // DownloadProgressText
                                                    BindTo(new Label
                                                    {
                                                        FontFamily = "IRANSansXFA700",
                                                        FontSize = 24,
                                                        HorizontalTextAlignment = TextAlignment.Center,
                                                        VerticalTextAlignment = TextAlignment.Center,
                                                        TextColor = (Color)LookupStaticResource("GreyLight75"),
                                                    }, Label.TextProperty, nameof(ApplicationInformationPageViewModel.DownloadProgressText)),
                                                },
                                            },
                                        },
                                    },
                                }, VisualElement.IsVisibleProperty, nameof(ApplicationInformationPageViewModel.IsDownloading)),
                            },
                        },
                    },

                    // ExtraInformation
                    new Border
                    {
                        Style = (Style)LookupStaticResource("InfoCard"),
                        Content = new VerticalStackLayout
                        {
                            Spacing = (double)LookupStaticResource("Size-4"),

                            Children =
                            {
                                new Label
                                {
                                    Text = "توضیحات",
                                    Style = (Style)LookupStaticResource("SectionTitle"),
                                },
                                BindTo(new Label
                                {
                                    Style = (Style)LookupStaticResource("BodyLabel"),
                                }, Label.TextProperty, nameof(ApplicationInformationPageViewModel.AboutDescription)),
                            },
                        },
                    },

                    // SupportContact
                    new Border
                    {
                        Style = (Style)LookupStaticResource("InfoCard"),

                        Padding = new Thickness(24, 20),

                        Content = new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitionCollection
                            {
                                new ColumnDefinition(GridLength.Auto),
                                new ColumnDefinition(GridLength.Star),
                                new ColumnDefinition(GridLength.Auto),
                            },

                            VerticalOptions = LayoutOptions.Center,
                            ColumnSpacing = (double)LookupStaticResource("Size-4"),

                            Children =
                            {
                                PlaceInColumn(new Image
                                {
                                    Source = ImageSource.FromFile("headphone.png"),
                                    WidthRequest = 35
                                }, 0),

                                PlaceInColumn(new Label
                                {
                                    Text = "تماس با پشتیبانی",
                                    FontFamily = "IRANSansXFA700",
                                    FontSize = (double)LookupStaticResource("Text-base"),
                                    TextColor = (Color)LookupStaticResource("GreyDark10"),
                                    VerticalOptions = LayoutOptions.Center,
                                }, 1),

                                PlaceInColumn(BindTo(new Label
                                {
                                    FontFamily = "IRANSansXFA700",
                                    FontSize = (double)LookupStaticResource("Text-base"),
                                    TextColor = (Color)LookupStaticResource("GreyDark10"),
                                    VerticalOptions = LayoutOptions.Center,
                                }, Label.TextProperty, nameof(ApplicationInformationPageViewModel.SupportPhoneNumber)), 2),
                            },
                        },
                    },
                },
            },
        };

        Content = pageLayout;
    }

    private Grid CreateNewVersionRow()
    {
        // A fresh row is built on each call because a view can have only one parent, so the three
        // update panels cannot share one.
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitionCollection
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
            },

            ColumnSpacing = 18,

            Children =
            {
                new Label
                {
                    Text = "نسخه موجود جدید:",
                    Style = (Style)LookupStaticResource("InfoTitleLabel"),
                },
                PlaceInColumn(new Border
                {
                    Content = BindTo(new Label
                    {
                        Style = (Style)LookupStaticResource("VersionBadgeLabel"),
                    }, Label.TextProperty, nameof(ApplicationInformationPageViewModel.NewVersion)),

                    BackgroundColor = Color.FromArgb("#DCE3F4"),
                    StrokeThickness = 0,
                    StrokeShape = new RoundRectangle
                    {
                        CornerRadius = new CornerRadius(14, 14, 14, 14),
                    },
                    HorizontalOptions = LayoutOptions.Start,
                }, 1),
            },
        };
    }

    private object LookupStaticResource(string key)
    {
        // Page resources win over application resources with the same key.
        if (Resources.TryGetValue(key, out var value))
            return value;

        if (Microsoft.Maui.Controls.Application.Current is not null && Microsoft.Maui.Controls.Application.Current.Resources.TryGetValue(key, out value))
            return value;

        throw new KeyNotFoundException($"StaticResource not found for key {key}");
    }

    private static object Translate(string key)
    {
        // The markup extension gets a null service provider.
        return ((IMarkupExtension)new TranslateExtension { Key = key }).ProvideValue(null!);
    }

    private static T PlaceInColumn<T>(T view, int column) where T : BindableObject
    {
        // Views never placed this way stay in column 0.
        Grid.SetColumn(view, column);
        return view;
    }

    private static T BindTo<T>(T target, BindableProperty property, string path) where T : BindableObject
    {
        // The path resolves against the target's inherited BindingContext; a misspelled path
        // yields no value instead of throwing.
        target.SetBinding(property, new Binding(path));
        return target;
    }
}
