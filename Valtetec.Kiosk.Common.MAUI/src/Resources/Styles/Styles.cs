/*
 * Builds the library's control styles in code and adds them to this resource dictionary. Some are
 * implicit: they are added without a key and apply to controls of their target type. Others are
 * keyed and must be chosen by key. Most colors, sizes, spacing and radii go through DynamicSetter,
 * which refers to a resource key instead of a fixed value, while ValueSetter stores a literal and
 * ThemeSetter picks between a light and a dark key. Derived styles fetch their base through the
 * dictionary indexer, and the page template's factory reads another entry when its content is
 * created, so those entries must be in this dictionary by then.
 */
using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using CustomComboBox = Valtetec.Kiosk.Common.MAUI.Controls.ComboBox;
using CustomRadioButton = Valtetec.Kiosk.Common.MAUI.Controls.RadioButton;
using DynamicResource = Microsoft.Maui.Controls.Internals.DynamicResource;
using LocalizedFlowDirection = Valtetec.Kiosk.Common.MAUI.Localization.FlowDirection;

namespace Valtetec.Kiosk.Common.MAUI.Resources.Styles;

public partial class Styles : ResourceDictionary
{
    /// <summary>
    /// Each keyed base is added before the DerivedStyle calls that name it, because DerivedStyle
    /// reads the base out of this dictionary at once, and moving a base below its derivations makes
    /// that lookup fail. A second implicit style for a target type that already has one would
    /// collide with it, because both are stored under a key taken from that type.
    /// </summary>
    private void AddCodeStyles()
    {
        // The target is the library's own RadioButton subclass, so this implicit style is keyed to
        // that type rather than to the MAUI RadioButton.
        var radioButtonStyle = new Style(typeof(CustomRadioButton));
        radioButtonStyle.Setters.Add(DynamicSetter(CustomRadioButton.CheckedColorProperty, "NewGreenLight100"));
        Add(radioButtonStyle);

        // The factory runs each time the template's content is created, so the GlobalErrorHandler
        // lookup happens then rather than now, and each use gets a newly created tree from
        // CreateContent.
        Add("BaseContentPageTemplate", new ControlTemplate(LoadBaseContentPageTemplate));

        // The style-level colors hold whenever no visual state overrides them, and the states
        // below re-tint the switch when it is disabled, on or off.
        var switchStyle = new Style(typeof(Switch));
        switchStyle.Setters.Add(DynamicSetter(Switch.OnColorProperty, "NewGreenLight100"));
        switchStyle.Setters.Add(DynamicSetter(Switch.ThumbColorProperty, "White"));
        switchStyle.Setters.Add(ValueSetter(VisualStateManager.VisualStateGroupsProperty, new VisualStateGroupList
        {
            new VisualStateGroup
            {
                // Only one state of a group is active at a time, so leaving a state drops its
                // setters and the style-level values come back. Normal has no setters and shows
                // those base colors. Off changes only the thumb, so the on color stays as set
                // above.
                Name = "CommonStates",
                States =
                {
                    new VisualState { Name = "Normal" },
                    new VisualState
                    {
                        Name = "Disabled",
                        Setters =
                        {
                            DynamicSetter(Switch.OnColorProperty, "Gray300"),
                            DynamicSetter(Switch.ThumbColorProperty, "Gray300")
                        }
                    },
                    new VisualState
                    {
                        Name = "On",
                        Setters =
                        {
                            DynamicSetter(Switch.OnColorProperty, "NewGreenLight100"),
                            DynamicSetter(Switch.ThumbColorProperty, "White")
                        }
                    },
                    new VisualState
                    {
                        Name = "Off",
                        Setters =
                        {
                            DynamicSetter(Switch.ThumbColorProperty, "Gray400")
                        }
                    }
                }
            }
        }));
        Add(switchStyle);

        // This implicit Border style sets only the stroke color. The keyed Field.ContainerBase
        // further down is a separate style.
        var borderStyle = new Style(typeof(Border));
        borderStyle.Setters.Add(DynamicSetter(Border.StrokeProperty, "GreyLight50"));
        Add(borderStyle);

        // ApplyToDerivedTypes lets this implicit style match ContentPage and any other Page
        // subclass, not only Page itself. The other implicit styles here leave it off.
        var pageStyle = new Style(typeof(Page)) { ApplyToDerivedTypes = true };
        pageStyle.Setters.Add(DynamicSetter(VisualElement.BackgroundColorProperty, "ArmyLight25"));
        // The localization markup extension is evaluated once, here, with a null service provider,
        // and whatever object it returns is stored as the setter's value.
        pageStyle.Setters.Add(ValueSetter(VisualElement.FlowDirectionProperty,
            ((IMarkupExtension)new LocalizedFlowDirection()).ProvideValue(null)));
        pageStyle.Setters.Add(ValueSetter(NavigationPage.HasNavigationBarProperty, false));
        Add(pageStyle);

        // This style is keyed so that it can serve as a base, and the implicit Label style right
        // below is built on it.
        var baseLabelStyle = new Style(typeof(Label));
        baseLabelStyle.Setters.Add(DynamicSetter(Label.TextColorProperty, "GreyDark10"));
        baseLabelStyle.Setters.Add(ValueSetter(Label.FontFamilyProperty, "IRANSansX500"));
        Add("BaseLabel", baseLabelStyle);

        // This implicit style has no setters of its own, so labels it reaches get exactly the
        // BaseLabel setters through BasedOn.
        Add(DerivedStyle(typeof(Label), "BaseLabel"));

        // A derived style wins for any property it sets again. For example, Button.Outline sets
        // BorderWidth to 1, which replaces the 0 set here, while the corner radius of 8 and the
        // visual states still come from this base.
        var baseButtonStyle = new Style(typeof(Button));
        baseButtonStyle.Setters.Add(ValueSetter(Button.FontFamilyProperty, "IRANSansX700"));
        baseButtonStyle.Setters.Add(DynamicSetter(Button.FontSizeProperty, "Text-lg"));
        baseButtonStyle.Setters.Add(ValueSetter(Button.CornerRadiusProperty, 8));
        baseButtonStyle.Setters.Add(DynamicSetter(VisualElement.MinimumHeightRequestProperty, "Size-12"));
        baseButtonStyle.Setters.Add(DynamicSetter(VisualElement.MinimumWidthRequestProperty, "Size-12"));
        baseButtonStyle.Setters.Add(DynamicSetter(Button.PaddingProperty, "p-3"));
        baseButtonStyle.Setters.Add(ValueSetter(Button.BorderWidthProperty, 0d));
        baseButtonStyle.Setters.Add(ValueSetter(VisualStateManager.VisualStateGroupsProperty, new VisualStateGroupList
        {
            new VisualStateGroup
            {
                // These states are inherited through BasedOn by all three derived button styles.
                // As a result, Disabled also paints the outline button's transparent background
                // with Gray200. PointerOver has no setters, so hovering keeps whatever the style
                // gives.
                Name = "CommonStates",
                States =
                {
                    new VisualState { Name = "Normal" },
                    new VisualState
                    {
                        Name = "Disabled",
                        Setters =
                        {
                            DynamicSetter(Button.TextColorProperty, "Gray950"),
                            DynamicSetter(VisualElement.BackgroundColorProperty, "Gray200")
                        }
                    },
                    new VisualState { Name = "PointerOver" }
                }
            }
        }));
        Add("Button.Base", baseButtonStyle);

        // This style is unkeyed, so it becomes the implicit button style, while Button.Secondary
        // and Button.Outline take effect only where they are named by key.
        var buttonStyle = DerivedStyle(typeof(Button), "Button.Base");
        buttonStyle.Setters.Add(DynamicSetter(Button.TextColorProperty, "White"));
        buttonStyle.Setters.Add(DynamicSetter(VisualElement.BackgroundColorProperty, "NewGreenLight100"));
        Add(buttonStyle);

        var secondaryButtonStyle = DerivedStyle(typeof(Button), "Button.Base");
        secondaryButtonStyle.Setters.Add(DynamicSetter(Button.TextColorProperty, "White"));
        secondaryButtonStyle.Setters.Add(DynamicSetter(VisualElement.BackgroundColorProperty, "NewblueLight100"));
        Add("Button.Secondary", secondaryButtonStyle);

        var outlineButtonStyle = DerivedStyle(typeof(Button), "Button.Base");
        // Text and border share the GreyDark50 key, so replacing that resource recolors both
        // together.
        outlineButtonStyle.Setters.Add(ValueSetter(VisualElement.BackgroundColorProperty, Microsoft.Maui.Graphics.Colors.Transparent));
        outlineButtonStyle.Setters.Add(ValueSetter(Button.BorderWidthProperty, 1d));
        outlineButtonStyle.Setters.Add(DynamicSetter(Button.BorderColorProperty, "GreyDark50"));
        outlineButtonStyle.Setters.Add(DynamicSetter(Button.TextColorProperty, "GreyDark50"));
        Add("Button.Outline", outlineButtonStyle);

        var baseEntryStyle = new Style(typeof(Entry));
        baseEntryStyle.Setters.Add(DynamicSetter(VisualElement.MinimumHeightRequestProperty, "Size-14"));
        baseEntryStyle.Setters.Add(DynamicSetter(VisualElement.MinimumWidthRequestProperty, "Size-12"));
        baseEntryStyle.Setters.Add(ValueSetter(VisualElement.BackgroundColorProperty, Microsoft.Maui.Graphics.Colors.Transparent));
        baseEntryStyle.Setters.Add(ValueSetter(Entry.FontFamilyProperty, "IRANSansXFA600"));
        baseEntryStyle.Setters.Add(DynamicSetter(Entry.FontSizeProperty, "Text-sm"));
        baseEntryStyle.Setters.Add(DynamicSetter(Entry.TextColorProperty, "GreyDark10"));
        baseEntryStyle.Setters.Add(DynamicSetter(Entry.PlaceholderColorProperty, "GreyLight75"));
        // When disabled, the text color follows the app theme: the Gray300 key under the light
        // theme and the Gray600 key under the dark one.
        baseEntryStyle.Setters.Add(ValueSetter(VisualStateManager.VisualStateGroupsProperty, new VisualStateGroupList
        {
            new VisualStateGroup
            {
                Name = "CommonStates",
                States =
                {
                    new VisualState { Name = "Normal" },
                    new VisualState
                    {
                        Name = "Disabled",
                        Setters =
                        {
                            ThemeSetter(Entry.TextColorProperty, "Gray300", "Gray600")
                        }
                    }
                }
            }
        }));
        Add("Entry.Base", baseEntryStyle);

        // As with labels, the implicit Entry style adds nothing to Entry.Base.
        Add(DerivedStyle(typeof(Entry), "Entry.Base"));

        var basePickerStyle = new Style(typeof(Picker));
        basePickerStyle.Setters.Add(ValueSetter(Picker.FontFamilyProperty, "IRANSansXFA400"));
        basePickerStyle.Setters.Add(DynamicSetter(VisualElement.MinimumHeightRequestProperty, "Size-14"));
        basePickerStyle.Setters.Add(DynamicSetter(VisualElement.MinimumWidthRequestProperty, "Size-12"));
        basePickerStyle.Setters.Add(DynamicSetter(Picker.TitleColorProperty, "GreyLight75"));
        basePickerStyle.Setters.Add(DynamicSetter(Picker.TextColorProperty, "GreyDark10"));
        // When disabled, both text and title switch with the theme, using the same light and dark
        // key pair as Entry.
        basePickerStyle.Setters.Add(ValueSetter(VisualStateManager.VisualStateGroupsProperty, new VisualStateGroupList
        {
            new VisualStateGroup
            {
                Name = "CommonStates",
                States =
                {
                    new VisualState { Name = "Normal" },
                    new VisualState
                    {
                        Name = "Disabled",
                        Setters =
                        {
                            ThemeSetter(Picker.TextColorProperty, "Gray300", "Gray600"),
                            ThemeSetter(Picker.TitleColorProperty, "Gray300", "Gray600")
                        }
                    }
                }
            }
        }));
        Add("Picker.Base", basePickerStyle);

        Add(DerivedStyle(typeof(Picker), "Picker.Base"));

        // The corner radius is linked to the Radius-lg key on the shape object itself through
        // SetDynamicResource, and that object is then passed to the style below through a
        // ValueSetter.
        var fieldContainerShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle();
        fieldContainerShape.SetDynamicResource(Microsoft.Maui.Controls.Shapes.RoundRectangle.CornerRadiusProperty, "Radius-lg");

        var fieldContainerBaseStyle = new Style(typeof(Border));
        fieldContainerBaseStyle.Setters.Add(DynamicSetter(VisualElement.BackgroundColorProperty, "White"));
        fieldContainerBaseStyle.Setters.Add(DynamicSetter(Border.StrokeProperty, "Gray200"));
        fieldContainerBaseStyle.Setters.Add(ValueSetter(Border.StrokeThicknessProperty, 1d));
        fieldContainerBaseStyle.Setters.Add(DynamicSetter(Border.PaddingProperty, "px-3"));
        fieldContainerBaseStyle.Setters.Add(ValueSetter(Border.StrokeShapeProperty, fieldContainerShape));
        Add("Field.ContainerBase", fieldContainerBaseStyle);

        var fieldLabelStyle = new Style(typeof(Label));
        fieldLabelStyle.Setters.Add(ValueSetter(Label.FontFamilyProperty, "IRANSansX600"));
        fieldLabelStyle.Setters.Add(DynamicSetter(Label.FontSizeProperty, "Text-xs"));
        fieldLabelStyle.Setters.Add(DynamicSetter(Label.TextColorProperty, "GreyDark50"));
        // Thickness takes left, top, right and bottom here, so this leaves only a 3-unit gap below
        // the label.
        fieldLabelStyle.Setters.Add(ValueSetter(View.MarginProperty, new Thickness(0d, 0d, 0d, 3d)));
        Add("Field.Label", fieldLabelStyle);

        // This style adds no setters, so it behaves exactly like Field.ContainerBase under a
        // second key.
        Add("Field.Container", DerivedStyle(typeof(Border), "Field.ContainerBase"));

        var pickerGridStyle = new Style(typeof(Grid));
        // Column 0 is a star column that takes whatever width remains after column 1, which is
        // sized to its content, and after the Space-2_5 spacing between them.
        pickerGridStyle.Setters.Add(ValueSetter(Grid.ColumnDefinitionsProperty, new ColumnDefinitionCollection(
            new ColumnDefinition(GridLength.Star),
            new ColumnDefinition(GridLength.Auto))));
        pickerGridStyle.Setters.Add(DynamicSetter(Grid.ColumnSpacingProperty, "Space-2_5"));
        pickerGridStyle.Setters.Add(ValueSetter(View.VerticalOptionsProperty, LayoutOptions.Center));
        Add("Field.PickerGrid", pickerGridStyle);

        var dropdownIconStyle = new Style(typeof(Image));
        // The -90 turns arrow.png a quarter turn, and the image is drawn at Size-4 by Size-4,
        // centered, at 75 percent opacity.
        dropdownIconStyle.Setters.Add(ValueSetter(VisualElement.RotationProperty, -90d));
        // ImageSource.FromFile is called once, while these styles are built, and the source object
        // it returns is the setter's value.
        dropdownIconStyle.Setters.Add(ValueSetter(Image.SourceProperty, ImageSource.FromFile("arrow.png")));
        dropdownIconStyle.Setters.Add(DynamicSetter(VisualElement.WidthRequestProperty, "Size-4"));
        dropdownIconStyle.Setters.Add(DynamicSetter(VisualElement.HeightRequestProperty, "Size-4"));
        dropdownIconStyle.Setters.Add(ValueSetter(View.VerticalOptionsProperty, LayoutOptions.Center));
        dropdownIconStyle.Setters.Add(ValueSetter(View.HorizontalOptionsProperty, LayoutOptions.Center));
        dropdownIconStyle.Setters.Add(ValueSetter(VisualElement.OpacityProperty, 0.75));
        Add("Field.DropdownIcon", dropdownIconStyle);

        var bottomActionsGridStyle = new Style(typeof(Grid));
        // The two columns are equal star columns. For example, a 400-wide grid with 20 units of
        // left and right padding leaves 360, and after subtracting the Space-4 spacing the rest is
        // split evenly between the two columns.
        bottomActionsGridStyle.Setters.Add(ValueSetter(Grid.ColumnDefinitionsProperty, new ColumnDefinitionCollection(
            new ColumnDefinition(GridLength.Star),
            new ColumnDefinition(GridLength.Star))));
        bottomActionsGridStyle.Setters.Add(DynamicSetter(Grid.ColumnSpacingProperty, "Space-4"));
        // A Thickness built from two values means 20 on the left and right and 14 on the top and
        // bottom.
        bottomActionsGridStyle.Setters.Add(ValueSetter(Layout.PaddingProperty, new Thickness(20d, 14d)));
        Add("BottomActions.Grid", bottomActionsGridStyle);

        var fieldErrorStyle = new Style(typeof(Label));
        fieldErrorStyle.Setters.Add(DynamicSetter(Label.TextColorProperty, "ErrorLight100"));
        Add("Field.Error", fieldErrorStyle);

        // These setters make the combo box borderless and not editable, with no clear button, a
        // dropdown placed below it and Contains text search. The properties come from Syncfusion
        // types that the custom ComboBox inherits.
        var baseComboBoxStyle = new Style(typeof(CustomComboBox));
        baseComboBoxStyle.Setters.Add(DynamicSetter(VisualElement.HeightRequestProperty, "Size-14"));
        baseComboBoxStyle.Setters.Add(ValueSetter(VisualElement.BackgroundColorProperty, Microsoft.Maui.Graphics.Colors.Transparent));
        baseComboBoxStyle.Setters.Add(ValueSetter(Syncfusion.Maui.Core.SfDropdownEntry.StrokeProperty, Microsoft.Maui.Graphics.Colors.Transparent));
        baseComboBoxStyle.Setters.Add(ValueSetter(Syncfusion.Maui.Inputs.SfComboBox.ShowBorderProperty, false));
        baseComboBoxStyle.Setters.Add(ValueSetter(Syncfusion.Maui.Inputs.SfComboBox.IsEditableProperty, false));
        baseComboBoxStyle.Setters.Add(ValueSetter(Syncfusion.Maui.Core.SfDropdownEntry.IsClearButtonVisibleProperty, false));
        baseComboBoxStyle.Setters.Add(ValueSetter(Syncfusion.Maui.Inputs.DropDownControls.DropDownListBase.DropDownPlacementProperty,
            Syncfusion.Maui.Core.DropDownPlacement.Bottom));
        baseComboBoxStyle.Setters.Add(ValueSetter(Syncfusion.Maui.Inputs.SfComboBox.TextSearchModeProperty,
            Syncfusion.Maui.Inputs.ComboBoxTextSearchMode.Contains));
        baseComboBoxStyle.Setters.Add(ValueSetter(Syncfusion.Maui.Core.SfDropdownEntry.FontFamilyProperty, "IRANSansXFA400"));
        baseComboBoxStyle.Setters.Add(DynamicSetter(Syncfusion.Maui.Core.SfDropdownEntry.FontSizeProperty, "Text-sm"));
        baseComboBoxStyle.Setters.Add(DynamicSetter(Syncfusion.Maui.Core.SfDropdownEntry.TextColorProperty, "GreyDark10"));
        baseComboBoxStyle.Setters.Add(DynamicSetter(Syncfusion.Maui.Core.SfDropdownEntry.PlaceholderColorProperty, "GreyLight75"));
        baseComboBoxStyle.Setters.Add(DynamicSetter(Syncfusion.Maui.Inputs.DropDownControls.DropDownListBase.DropDownBackgroundProperty, "White"));
        baseComboBoxStyle.Setters.Add(ValueSetter(Syncfusion.Maui.Inputs.DropDownControls.DropDownListBase.DropDownItemFontFamilyProperty, "IRANSansXFA400"));
        Add("BaseComboBoxStyle", baseComboBoxStyle);

        // The implicit custom combo box style adds nothing to BaseComboBoxStyle.
        Add(DerivedStyle(typeof(CustomComboBox), "BaseComboBoxStyle"));
    }

    /// <summary>
    /// The page frame of BaseContentPage: the markup's GlobalErrorHandler (toast host, page content
    /// and error overlay).
    /// </summary>
    private object LoadBaseContentPageTemplate() => ((ControlTemplate)this["GlobalErrorHandler"]).CreateContent();

    /// <summary>
    /// The base is read from this dictionary at call time and cast to Style, so the key must
    /// already hold a Style. Setters later added to the new style override the base's setters for
    /// the same property, and all other setters are inherited.
    /// </summary>
    private Style DerivedStyle(Type targetType, string baseKey) =>
        new(targetType) { BasedOn = (Style)this[baseKey] };

    /// <summary>
    /// The value is a DynamicResource that carries only the key. When the style is applied, the
    /// property is linked to that key on the element, so the key is looked up there rather than
    /// while this dictionary is built.
    /// </summary>
    private static Setter DynamicSetter(BindableProperty property, string key) =>
        new() { Property = property, Value = new DynamicResource(key) };

    /// <summary>
    /// The object is stored as given and applied unchanged, with no later lookup.
    /// </summary>
    private static Setter ValueSetter(BindableProperty property, object value) =>
        new() { Property = property, Value = value };

    /// <summary>
    /// Builds a setter whose value follows the app theme, and each theme side is still resolved
    /// through a resource key.
    /// </summary>
    private static Setter ThemeSetter(BindableProperty property, string lightKey, string darkKey)
    {
        // The setter is created first because it is the target object that the markup extension is
        // told about below.
        var setter = new Setter { Property = property };
        var themeBinding = new AppThemeBindingExtension
        {
            Light = new DynamicResource(lightKey),
            Dark = new DynamicResource(darkKey)
        };
        // The service provider answers IProvideValueTarget with this setter and the PropertyInfo
        // of Setter.Value, which tells the extension what it is providing a value for.
        var serviceProvider = new Microsoft.Maui.Controls.Xaml.Internals.XamlServiceProvider();
        serviceProvider.Add(typeof(IProvideValueTarget),
            new Microsoft.Maui.Controls.Xaml.Internals.ValueTargetProvider(setter, typeof(Setter).GetProperty(nameof(Setter.Value))));
        // The BindingBase returned by ProvideValue becomes the setter's value, so the property is
        // bound to the theme rather than set once.
        setter.Value = ((IMarkupExtension<BindingBase>)themeBinding).ProvideValue(serviceProvider);
        return setter;
    }
}
