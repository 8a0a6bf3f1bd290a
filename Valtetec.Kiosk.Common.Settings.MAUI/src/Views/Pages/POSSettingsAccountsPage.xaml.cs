/*
 * Builds the accounts settings tab in code. It fills the page's resources with styles and lazily
 * built row templates, then lays out a scrolling form above a fixed submit footer. The view model
 * in the binding context supplies AccountType, Id, DynamicApportionType, AccountItems and the add
 * and submit commands. Visibility chains off the selections: the ID field shows while AccountType
 * is null, the apportion selector shows only for dynamic apportion, and the add button shows once
 * an apportion type is chosen.
 */
namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;

using CommunityToolkit.Maui.Converters;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Xaml;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.MAUI.Converters;
using Valtetec.Kiosk.Common.MAUI.Localization;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Controls;
using Label = Microsoft.Maui.Controls.Label;
using Button = Microsoft.Maui.Controls.Button;
using Entry = Microsoft.Maui.Controls.Entry;

public partial class POSSettingsAccountsPage : TabItem
{
    /// <summary>
    /// Resources are filled before any keyed style is looked up. The row loaders run later, once
    /// per item, so Root is already set when they bind to it.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = NameScope.GetNameScope(this) ?? new NameScope();
        NameScope.SetNameScope(this, nameScope);
        nameScope.RegisterName("Root", this);
        if (StyleId == null)
        {
            StyleId = "Root";
        }

        Root = this;

        var resources = new ResourceDictionary();
        Resources = resources;

        var collectionViewStyle = new Style(typeof(CollectionView));
        collectionViewStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = FindStaticResource("p-0") });
        collectionViewStyle.Setters.Add(new Setter
        {
            Property = StructuredItemsView.ItemsLayoutProperty,
            Value = new LinearItemsLayout(ItemsLayoutOrientation.Vertical) { ItemSpacing = 10d }
        });
        resources.Add(collectionViewStyle);

        var separatorStyle = new Style(typeof(BoxView));
        separatorStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 1d });
        separatorStyle.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = FindStaticResource("GreyLight50") });
        separatorStyle.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Fill });
        separatorStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(0d, 10d) });
        resources.Add("Separator", separatorStyle);

        var itemPosStyle = new Style(typeof(Label));
        itemPosStyle.Setters.Add(new Setter { Property = Label.FontFamilyProperty, Value = "IRANSansXFA700" });
        itemPosStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = FindStaticResource("Size-4") });
        itemPosStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
        resources.Add("ItemPos", itemPosStyle);

        var badgeStyle = new Style(typeof(Label));
        badgeStyle.Setters.Add(new Setter { Property = Label.FontFamilyProperty, Value = "IRANSansXFA700" });
        badgeStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = FindStaticResource("Size-4") });
        badgeStyle.Setters.Add(new Setter { Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
        resources.Add("Badge", badgeStyle);

        resources.Add("BaseDynamicApportionTemplate", new ControlTemplate(LoadBaseDynamicApportionTemplate));

        var amountTemplate = new DataTemplate(LoadAmountTemplate);
        resources.Add("AmountTemplate", amountTemplate);

        var percentageTemplate = new DataTemplate(LoadPercentageTemplate);
        resources.Add("PercentageTemplate", percentageTemplate);

        resources.Add("BaseAccountItemTemplate", new ControlTemplate(LoadBaseAccountItemTemplate));

        var indexTemplate = new DataTemplate(LoadIndexTemplate);
        resources.Add("IndexTemplate", indexTemplate);

        var multiPurchaseTemplate = new DataTemplate(LoadMultiPurchaseTemplate);
        resources.Add("MultiPurchaseTemplate", multiPurchaseTemplate);

        var ibanTemplate = new DataTemplate(LoadIBANTemplate);
        resources.Add("IBANTemplate", ibanTemplate);

        var title = ((IMarkupExtension)new TranslateExtension { Key = "Accounts" }).ProvideValue(null);
        SetValue(TabItem.TitleProperty, title);

        var rootGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto)
            }
        };

        var scrollView = new ScrollView();
        scrollView.SetValue(ScrollView.PaddingProperty, FindStaticResource("p-4"));

        var formLayout = new VerticalStackLayout();
        formLayout.SetValue(StackBase.SpacingProperty, FindStaticResource("Size-4"));

        var accountTypeField = new Field();
        accountTypeField.SetValue(Field.LabelProperty, "نوع حساب\u200Cهای متصل");
        var accountTypeComboBox = new ComboBox();
        accountTypeComboBox.SetBinding(
            Syncfusion.Maui.Inputs.DropDownControls.DropDownListBase.SelectedValueProperty,
            new Binding("AccountType", BindingMode.TwoWay));
        accountTypeComboBox.SetBinding(
            Syncfusion.Maui.Inputs.DropDownControls.DropDownListBase.ItemsSourceProperty,
            new Binding { Path = ".", Source = typeof(MultiAccountTypes), Converter = new EnumToListConverter() });
        accountTypeField.SetValue(ContentView.ContentProperty, accountTypeComboBox);
        formLayout.Children.Add(accountTypeField);

        var idField = new Field();
        idField.SetValue(Field.LabelProperty, "شناسه ۳۰ رقمی");
        idField.SetBinding(VisualElement.IsVisibleProperty, new Binding("AccountType", converter: new IsNullConverter()));
        var idEntry = new Entry { Placeholder = "ورود شناسه ۳۰ رقمی" };
        idEntry.SetBinding(Entry.TextProperty, new Binding("Id", BindingMode.TwoWay));
        idEntry.Keyboard = Keyboard.Numeric;
        idField.SetValue(ContentView.ContentProperty, idEntry);
        formLayout.Children.Add(idField);

        var dynamicApportionField = new Field();
        dynamicApportionField.SetValue(Field.LabelProperty, "نوع تسهیم حساب");
        dynamicApportionField.SetBinding(
            VisualElement.IsVisibleProperty,
            new Binding("AccountType", converter: new IsEqualConverter(), converterParameter: MultiAccountTypes.ByDynamicApportion));
        var dynamicApportionComboBox = new ComboBox();
        dynamicApportionComboBox.SetValue(Syncfusion.Maui.Core.SfDropdownEntry.PlaceholderProperty, "انتخاب کنید");
        dynamicApportionComboBox.SetBinding(
            Syncfusion.Maui.Inputs.DropDownControls.DropDownListBase.SelectedValueProperty,
            new Binding("DynamicApportionType", BindingMode.TwoWay));
        dynamicApportionComboBox.SetBinding(
            Syncfusion.Maui.Inputs.DropDownControls.DropDownListBase.ItemsSourceProperty,
            new Binding { Path = ".", Source = typeof(DynamicApportionTypes), Converter = new EnumToListConverter() });
        dynamicApportionField.SetValue(ContentView.ContentProperty, dynamicApportionComboBox);
        formLayout.Children.Add(dynamicApportionField);

        var addAccountItemButton = new TouchableView();
        addAccountItemButton.SetBinding(TouchableView.CommandProperty, new Binding("AddAccountItemCommand"));
        addAccountItemButton.HorizontalOptions = LayoutOptions.Center;
        addAccountItemButton.SetValue(View.MarginProperty, FindStaticResource("pt-8"));
        addAccountItemButton.SetBinding(
            VisualElement.IsVisibleProperty,
            new Binding("DynamicApportionType", converter: new IsNotNullConverter()));

        var addAccountItemLayout = new HorizontalStackLayout
        {
            Spacing = 4d,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center
        };

        var plusImage = new Image
        {
            WidthRequest = 30d,
            Source = ImageSource.FromFile("plus.png"),
            VerticalOptions = LayoutOptions.Center
        };
        addAccountItemLayout.Children.Add(plusImage);

        var addAccountItemLabel = new Label
        {
            FontSize = 16d,
            VerticalOptions = LayoutOptions.Center,
            Text = "افزودن حساب جدید"
        };
        addAccountItemLabel.SetValue(Label.TextColorProperty, FindStaticResource("NewblueLight100"));
        addAccountItemLabel.FontFamily = "IRANSansXFA700";
        addAccountItemLayout.Children.Add(addAccountItemLabel);

        addAccountItemButton.SetValue(ContentView.ContentProperty, addAccountItemLayout);
        formLayout.Children.Add(addAccountItemButton);

        var separator = new BoxView();
        separator.SetValue(View.MarginProperty, FindStaticResource("pt-4"));
        formLayout.Children.Add(separator);

        var accountItemsView = new CollectionView();
        accountItemsView.SetBinding(ItemsView.ItemsSourceProperty, new Binding("AccountItems"));
        accountItemsView.ItemTemplate = new AccountItemTemplateSelector
        {
            AmountTemplate = amountTemplate,
            PercentageTemplate = percentageTemplate,
            IBANTemplate = ibanTemplate,
            MultiPurchaseTemplate = multiPurchaseTemplate,
            IndexTemplate = indexTemplate
        };
        formLayout.Children.Add(accountItemsView);

        scrollView.Content = formLayout;
        rootGrid.Children.Add(scrollView);

        var footerGrid = new Grid();
        footerGrid.SetValue(Grid.RowProperty, 1);
        footerGrid.SetValue(Microsoft.Maui.Controls.Layout.PaddingProperty, FindStaticResource("p-4"));

        var submitButton = new Button();
        submitButton.SetValue(View.MarginProperty, FindStaticResource("pt-5"));
        submitButton.Text = "تایید و ذخیره";
        submitButton.SetBinding(Button.CommandProperty, new Binding("SubmitCommand"));
        footerGrid.Children.Add(submitButton);

        rootGrid.Children.Add(footerGrid);
        SetValue(ContentView.ContentProperty, rootGrid);
    }

    /// <summary>
    /// Searches the page's own dictionary first, then the application's; "p-4", for example,
    /// resolves app-wide unless the page defines it. Returns null when neither has the key, so
    /// callers that unbox the result to a value type need the key to exist.
    /// </summary>
    private object FindStaticResource(string key)
    {
        if (Resources != null && Resources.TryGetValue(key, out var value))
        {
            return value;
        }

        if (Microsoft.Maui.Controls.Application.Current != null && Microsoft.Maui.Controls.Application.Current.Resources.TryGetValue(key, out value))
        {
            return value;
        }

        return null;
    }

    /// <summary>
    /// The page itself, named "Root" in its name scope; row templates bind commands through it.
    /// </summary>
    private POSSettingsAccountsPage Root;

    /// <summary>
    /// Each call builds a new template object, because the DataTemplate invokes its loader for
    /// every row it creates.
    /// </summary>
    private object LoadAmountTemplate() => new AllocationByAmountTemplate().LoadDataTemplate();

    private object LoadPercentageTemplate() => new AllocationByPercentageTemplate().LoadDataTemplate();

    private object LoadBaseAccountItemTemplate() => new AccountItemTemplate(this).LoadDataTemplate();

    private object LoadIndexTemplate() => new AccountAllocationItemTemplate(this).LoadDataTemplate();

    private object LoadMultiPurchaseTemplate() => LoadAccountAllocationItem();

    /// <summary>
    /// Frame of a dynamic apportion row: "account N" header, delete button, separator, then the
    /// row's own content.
    /// </summary>
    private object LoadBaseDynamicApportionTemplate()
    {
        var field = new Field
        {
            BackgroundColor = Colors.Transparent
        };

        var stack = new VerticalStackLayout
        {
            Spacing = 8,
            Padding = (Thickness)FindStaticResource("p-5")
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
            FontSize = (double)FindStaticResource("Size-4"),
            FontFamily = "IRANSansXFA700"
        };
        title.SetBinding(Label.TextProperty, new Binding("Position", stringFormat: "حساب شماره {0}"));
        header.Children.Add(title);

        var deleteButton = new TouchableView();
        Grid.SetColumn(deleteButton, 1);
        deleteButton.SetBinding(TouchableView.CommandParameterProperty, new Binding("."));
        deleteButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("CanDelete"));
        // The row's binding context is the item itself. The delete command is therefore read from
        // the page's context through Root, and the item is passed as the parameter.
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
            Style = (Style)FindStaticResource("Separator")
        };
        stack.Children.Add(separator);

        var contentGrid = new Grid();
        // Marks where a ContentView using this frame shows its own Content.
        contentGrid.Children.Add(new ContentPresenter());
        stack.Children.Add(contentGrid);

        field.Content = stack;
        return field;
    }

    /// <summary>
    /// One IBAN row: its position and the account number, two-way to the row's form.
    /// </summary>
    private object LoadIBANTemplate()
    {
        var positionLabel = new Label { Style = (Style)FindStaticResource("ItemPos") };
        positionLabel.SetBinding(Label.TextProperty, new Binding(nameof(AccountAllocationByIbanForm.Position)));

        var ibanEntry = new Entry { Placeholder = "ورود شماره حساب" };
        ibanEntry.SetBinding(Entry.TextProperty, new Binding(nameof(AccountAllocationByIbanForm.Iban), BindingMode.TwoWay));

        var ibanField = new Field
        {
            VerticalOptions = LayoutOptions.Center,
            Content = ibanEntry
        };
        // Column 1 is the star column, so the entry takes the width left after the auto-sized
        // position label.
        Grid.SetColumn(ibanField, 1);

        var itemGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = (double)FindStaticResource("Size-4")
        };
        itemGrid.Children.Add(positionLabel);
        itemGrid.Children.Add(ibanField);

        // The grid becomes the Content of a ContentView that is framed by the shared
        // BaseAccountItemTemplate resource.
        return new ContentView
        {
            ControlTemplate = (ControlTemplate)FindStaticResource("BaseAccountItemTemplate"),
            Content = itemGrid
        };
    }
}
