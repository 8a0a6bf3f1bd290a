// Stand-in for Syncfusion.Maui.Inputs (paid, not served): the combo box with the options the repo sets.
using Syncfusion.Maui.Inputs.DropDownControls;

namespace Syncfusion.Maui.Inputs;

public enum ComboBoxTextSearchMode { StartsWith, Contains }

public class SfComboBox : DropDownListBase
{
    public static readonly BindableProperty ShowBorderProperty = BindableProperty.Create(nameof(ShowBorder), typeof(bool), typeof(SfComboBox), true);
    public static readonly BindableProperty IsEditableProperty = BindableProperty.Create(nameof(IsEditable), typeof(bool), typeof(SfComboBox), false);
    public static readonly BindableProperty TextSearchModeProperty = BindableProperty.Create(nameof(TextSearchMode), typeof(ComboBoxTextSearchMode), typeof(SfComboBox), ComboBoxTextSearchMode.StartsWith);

    public bool ShowBorder { get => (bool)GetValue(ShowBorderProperty); set => SetValue(ShowBorderProperty, value); }
    public bool IsEditable { get => (bool)GetValue(IsEditableProperty); set => SetValue(IsEditableProperty, value); }
    public ComboBoxTextSearchMode TextSearchMode { get => (ComboBoxTextSearchMode)GetValue(TextSearchModeProperty); set => SetValue(TextSearchModeProperty, value); }
}
