// Stand-in for Syncfusion.Maui.Inputs (paid, not served): the list part of the combo box. It selects for real:
// SelectedValue picks the item whose SelectedValuePath member equals it, and picking an item sets SelectedValue.
// The list is shown by a MAUI Picker, so a platform renders it without Syncfusion handlers.
using System.Collections;
using System.Reflection;
using Syncfusion.Maui.Core;

namespace Syncfusion.Maui.Inputs.DropDownControls;

public class DropDownListBase : SfDropdownEntry
{
    public static readonly BindableProperty ItemsSourceProperty = BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(DropDownListBase),
        propertyChanged: (b, _, _) => ((DropDownListBase)b).OnItemsSourceChanged());
    public static readonly BindableProperty SelectedItemProperty = BindableProperty.Create(nameof(SelectedItem), typeof(object), typeof(DropDownListBase), null, BindingMode.TwoWay,
        propertyChanged: (b, _, n) => ((DropDownListBase)b).OnSelectedItemChanged(n));
    public static readonly BindableProperty SelectedValueProperty = BindableProperty.Create(nameof(SelectedValue), typeof(object), typeof(DropDownListBase), null, BindingMode.TwoWay,
        propertyChanged: (b, _, _) => ((DropDownListBase)b).SelectItemOfValue());
    public static readonly BindableProperty SelectedValuePathProperty = BindableProperty.Create(nameof(SelectedValuePath), typeof(string), typeof(DropDownListBase),
        propertyChanged: (b, _, _) => ((DropDownListBase)b).SelectItemOfValue());
    public static readonly BindableProperty DisplayMemberPathProperty = BindableProperty.Create(nameof(DisplayMemberPath), typeof(string), typeof(DropDownListBase),
        propertyChanged: (b, _, n) => ((DropDownListBase)b)._picker.ItemDisplayBinding = string.IsNullOrEmpty((string?)n) ? null : new Binding((string)n!));
    public static readonly BindableProperty DropDownPlacementProperty = BindableProperty.Create(nameof(DropDownPlacement), typeof(DropDownPlacement), typeof(DropDownListBase), DropDownPlacement.Auto);
    public static readonly BindableProperty DropDownBackgroundProperty = BindableProperty.Create(nameof(DropDownBackground), typeof(Brush), typeof(DropDownListBase));
    public static readonly BindableProperty DropDownItemFontFamilyProperty = BindableProperty.Create(nameof(DropDownItemFontFamily), typeof(string), typeof(DropDownListBase));

    private readonly Microsoft.Maui.Controls.Picker _picker = new();
    private bool _syncing;

    public DropDownListBase()
    {
        _picker.SetBinding(Microsoft.Maui.Controls.Picker.SelectedItemProperty, new Binding(nameof(SelectedItem), BindingMode.TwoWay, source: this));
        _picker.SetBinding(Microsoft.Maui.Controls.Picker.TitleProperty, new Binding(nameof(Placeholder), source: this));
        _picker.SetBinding(Microsoft.Maui.Controls.Picker.TitleColorProperty, new Binding(nameof(PlaceholderColor), source: this));
        _picker.SetBinding(Microsoft.Maui.Controls.Picker.TextColorProperty, new Binding(nameof(TextColor), source: this));
        _picker.SetBinding(Microsoft.Maui.Controls.Picker.FontFamilyProperty, new Binding(nameof(FontFamily), source: this));
        _picker.SetBinding(Microsoft.Maui.Controls.Picker.FontSizeProperty, new Binding(nameof(FontSize), source: this));
        Content = _picker;
    }

    public IEnumerable? ItemsSource { get => (IEnumerable?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
    public object? SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
    public object? SelectedValue { get => GetValue(SelectedValueProperty); set => SetValue(SelectedValueProperty, value); }
    public string? SelectedValuePath { get => (string?)GetValue(SelectedValuePathProperty); set => SetValue(SelectedValuePathProperty, value); }
    public string? DisplayMemberPath { get => (string?)GetValue(DisplayMemberPathProperty); set => SetValue(DisplayMemberPathProperty, value); }
    public DropDownPlacement DropDownPlacement { get => (DropDownPlacement)GetValue(DropDownPlacementProperty); set => SetValue(DropDownPlacementProperty, value); }
    public Brush? DropDownBackground { get => (Brush?)GetValue(DropDownBackgroundProperty); set => SetValue(DropDownBackgroundProperty, value); }
    public string? DropDownItemFontFamily { get => (string?)GetValue(DropDownItemFontFamilyProperty); set => SetValue(DropDownItemFontFamilyProperty, value); }

    private void OnItemsSourceChanged()
    {
        // The picker drops its selection when its list changes; that must not clear SelectedValue.
        _syncing = true;
        _picker.ItemsSource = ItemsSource?.Cast<object>().ToList();
        _syncing = false;
        SelectItemOfValue();
    }

    private object? ValueOf(object? item)
    {
        if (item is null || string.IsNullOrEmpty(SelectedValuePath))
            return item;
        return item.GetType().GetProperty(SelectedValuePath, BindingFlags.Public | BindingFlags.Instance)?.GetValue(item);
    }

    /// <summary>Selects the item whose value equals SelectedValue; none when no item matches.</summary>
    private void SelectItemOfValue()
    {
        if (_syncing)
            return;
        _syncing = true;
        try
        {
            SelectedItem = ItemsSource?.Cast<object>().FirstOrDefault(item => Equals(ValueOf(item), SelectedValue));
        }
        finally { _syncing = false; }
    }

    private void OnSelectedItemChanged(object? item)
    {
        if (_syncing)
            return;
        _syncing = true;
        try
        {
            SelectedValue = ValueOf(item);
        }
        finally { _syncing = false; }
    }
}
