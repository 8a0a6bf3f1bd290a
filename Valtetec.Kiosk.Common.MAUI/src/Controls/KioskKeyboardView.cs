/*
 * An on-screen keyboard view that edits its bindable Text property and raises a change
 * notification for every edit. Each key tap calls Append or Backspace, and those set Text. The
 * Text property-changed callback then passes the old and new strings to RaiseChanged, which fires
 * the Changed event and ChangedCommand. Every key is built in code, so changing the layout, the
 * Fa/En selection or any visual property calls Rebuild. Rebuild sets the flow direction and
 * recreates the toolbar and the key rows from the current property values.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace Valtetec.Kiosk.Common.MAUI.Controls;

public class KioskKeyboardView : ContentView
{
    /// <summary>
    /// The outer vertical stack that holds the toolbar above the key rows; it is assigned as
    /// Content once, in the constructor.
    /// </summary>
    private readonly VerticalStackLayout _root;
    /// <summary>
    /// Holds the language toggle, layout toggle and backspace keys, one equal-width column per
    /// visible key; BuildToolbar clears and refills it on every rebuild.
    /// </summary>
    private readonly Grid _toolbarGrid;
    /// <summary>
    /// Holds one auto-height row per character row plus a final space-bar row; BuildKeys clears and
    /// refills it on every rebuild.
    /// </summary>
    private readonly Grid _rowsHost;

    public event EventHandler<KeyboardTextChangedEventArgs>? Changed;

    public event EventHandler? SelectedKeyboardTypeChanged;

    public event EventHandler? SelectedKeyboardLanguageTypeChanged;

    public enum KeyboardType
    {
        Letters,
        NumbersAndSymbols
    }

    public enum KeyboardLanguageType
    {
        Fa,
        En
    }

    /// <summary>
    /// Two-way, so keys typed here flow back to a bound view model; OnTextPropertyChanged turns
    /// each value change into a Changed event and command.
    /// </summary>
    public static readonly BindableProperty TextProperty =
        BindableProperty.Create(
            nameof(Text),
            typeof(string),
            typeof(KioskKeyboardView),
            string.Empty,
            BindingMode.TwoWay,
            propertyChanged: OnTextPropertyChanged);

    public static readonly BindableProperty ChangedCommandProperty =
        BindableProperty.Create(
            nameof(ChangedCommand),
            typeof(ICommand),
            typeof(KioskKeyboardView));

    /// <summary>
    /// Two-way and rebuilding on change, so a view model can switch the layout and the keys are
    /// recreated to match.
    /// </summary>
    public static readonly BindableProperty SelectedKeyboardTypeProperty =
        BindableProperty.Create(
            nameof(SelectedKeyboardType),
            typeof(KeyboardType),
            typeof(KioskKeyboardView),
            KeyboardType.Letters,
            BindingMode.TwoWay,
            propertyChanged: OnSelectedKeyboardTypePropertyChanged);

    public static readonly BindableProperty SelectedKeyboardLanguageTypeProperty =
        BindableProperty.Create(
            nameof(SelectedKeyboardLanguageType),
            typeof(KeyboardLanguageType),
            typeof(KioskKeyboardView),
            KeyboardLanguageType.Fa,
            BindingMode.TwoWay,
            propertyChanged: OnSelectedKeyboardLanguageTypePropertyChanged);

    /// <summary>
    /// Zero or any negative value means no limit; Append enforces it. Having no change callback,
    /// lowering it does not trim text that is already entered.
    /// </summary>
    public static readonly BindableProperty MaxLengthProperty =
        BindableProperty.Create(
            nameof(MaxLength),
            typeof(int),
            typeof(KioskKeyboardView),
            0);

    /// <summary>
    /// This and every property below share OnVisualStatePropertyChanged, so any change discards and
    /// recreates all key views.
    /// </summary>
    public static readonly BindableProperty IsLanguageToggleVisibleProperty =
        BindableProperty.Create(
            nameof(IsLanguageToggleVisible),
            typeof(bool),
            typeof(KioskKeyboardView),
            true,
            propertyChanged: OnVisualStatePropertyChanged);

    public static readonly BindableProperty IsKeyboardTypeToggleVisibleProperty =
        BindableProperty.Create(
            nameof(IsKeyboardTypeToggleVisible),
            typeof(bool),
            typeof(KioskKeyboardView),
            true,
            propertyChanged: OnVisualStatePropertyChanged);

    public static readonly BindableProperty IsBackspaceVisibleProperty =
        BindableProperty.Create(
            nameof(IsBackspaceVisible),
            typeof(bool),
            typeof(KioskKeyboardView),
            true,
            propertyChanged: OnVisualStatePropertyChanged);

    public static readonly BindableProperty KeyBackgroundColorProperty =
        BindableProperty.Create(
            nameof(KeyBackgroundColor),
            typeof(Color),
            typeof(KioskKeyboardView),
            Color.FromArgb("#DDE8E7"),
            propertyChanged: OnVisualStatePropertyChanged);

    public static readonly BindableProperty KeyTextColorProperty =
        BindableProperty.Create(
            nameof(KeyTextColor),
            typeof(Color),
            typeof(KioskKeyboardView),
            Colors.Black,
            propertyChanged: OnVisualStatePropertyChanged);

    public static readonly BindableProperty AccentColorProperty =
        BindableProperty.Create(
            nameof(AccentColor),
            typeof(Color),
            typeof(KioskKeyboardView),
            Color.FromArgb("#2E9B84"),
            propertyChanged: OnVisualStatePropertyChanged);

    public static readonly BindableProperty KeyCornerRadiusProperty =
        BindableProperty.Create(
            nameof(KeyCornerRadius),
            typeof(float),
            typeof(KioskKeyboardView),
            10f,
            propertyChanged: OnVisualStatePropertyChanged);

    public static readonly BindableProperty KeyFontSizeProperty =
        BindableProperty.Create(
            nameof(KeyFontSize),
            typeof(double),
            typeof(KioskKeyboardView),
            22.0,
            propertyChanged: OnVisualStatePropertyChanged);

    public static readonly BindableProperty KeyHeightProperty =
        BindableProperty.Create(
            nameof(KeyHeight),
            typeof(double),
            typeof(KioskKeyboardView),
            72.0,
            propertyChanged: OnVisualStatePropertyChanged);

    public static readonly BindableProperty KeySpacingProperty =
        BindableProperty.Create(
            nameof(KeySpacing),
            typeof(double),
            typeof(KioskKeyboardView),
            8.0,
            propertyChanged: OnVisualStatePropertyChanged);

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public ICommand? ChangedCommand
    {
        get => (ICommand?)GetValue(ChangedCommandProperty);
        set => SetValue(ChangedCommandProperty, value);
    }

    public KeyboardType SelectedKeyboardType
    {
        get => (KeyboardType)GetValue(SelectedKeyboardTypeProperty);
        set => SetValue(SelectedKeyboardTypeProperty, value);
    }

    public KeyboardLanguageType SelectedKeyboardLanguageType
    {
        get => (KeyboardLanguageType)GetValue(SelectedKeyboardLanguageTypeProperty);
        set => SetValue(SelectedKeyboardLanguageTypeProperty, value);
    }

    public int MaxLength
    {
        get => (int)GetValue(MaxLengthProperty);
        set => SetValue(MaxLengthProperty, value);
    }

    public bool IsLanguageToggleVisible
    {
        get => (bool)GetValue(IsLanguageToggleVisibleProperty);
        set => SetValue(IsLanguageToggleVisibleProperty, value);
    }

    public bool IsKeyboardTypeToggleVisible
    {
        get => (bool)GetValue(IsKeyboardTypeToggleVisibleProperty);
        set => SetValue(IsKeyboardTypeToggleVisibleProperty, value);
    }

    public bool IsBackspaceVisible
    {
        get => (bool)GetValue(IsBackspaceVisibleProperty);
        set => SetValue(IsBackspaceVisibleProperty, value);
    }

    public Color KeyBackgroundColor
    {
        get => (Color)GetValue(KeyBackgroundColorProperty);
        set => SetValue(KeyBackgroundColorProperty, value);
    }

    public Color KeyTextColor
    {
        get => (Color)GetValue(KeyTextColorProperty);
        set => SetValue(KeyTextColorProperty, value);
    }

    public Color AccentColor
    {
        get => (Color)GetValue(AccentColorProperty);
        set => SetValue(AccentColorProperty, value);
    }

    public float KeyCornerRadius
    {
        get => (float)GetValue(KeyCornerRadiusProperty);
        set => SetValue(KeyCornerRadiusProperty, value);
    }

    public double KeyFontSize
    {
        get => (double)GetValue(KeyFontSizeProperty);
        set => SetValue(KeyFontSizeProperty, value);
    }

    public double KeyHeight
    {
        get => (double)GetValue(KeyHeightProperty);
        set => SetValue(KeyHeightProperty, value);
    }

    public double KeySpacing
    {
        get => (double)GetValue(KeySpacingProperty);
        set => SetValue(KeySpacingProperty, value);
    }

    /// <summary>
    /// The spacing values are read only here for the toolbar, rows host and root stack. A later
    /// KeySpacing change reaches only the per-row column spacing that BuildRow reads during the
    /// rebuild.
    /// </summary>
    public KioskKeyboardView()
    {
        // مهم:
        // در فارسی روی خود container مقدار FlowDirection را RightToLeft می‌گذاریم
        // تا وزن و کشیدگی کلیدهای اول/آخر و stretch داخلی از سمت چپ/راست درست دیده شوند.

        _toolbarGrid = new Grid
        {
            ColumnSpacing = KeySpacing,
            RowSpacing = 0
        };

        _rowsHost = new Grid
        {
            RowSpacing = KeySpacing
        };

        _root = new VerticalStackLayout
        {
            Spacing = KeySpacing,
            Children =
            {
                _toolbarGrid,
                _rowsHost
            }
        };

        Content = _root;

        // Builds the keys once from the default property values; later property changes rebuild
        // through the callbacks.
        Rebuild();
    }

    /// <summary>
    /// Runs only when the stored Text value changes, so Append and Backspace each produce one
    /// notification. Null values are reported as empty strings.
    /// </summary>
    private static void OnTextPropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var view = (KioskKeyboardView)bindable;
        view.RaiseChanged(oldValue as string ?? string.Empty, newValue as string ?? string.Empty);
    }

    /// <summary>
    /// Rebuild runs before the event fires, so a handler already sees the new keys and toggle
    /// labels.
    /// </summary>
    private static void OnSelectedKeyboardTypePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var view = (KioskKeyboardView)bindable;
        view.Rebuild();
        view.SelectedKeyboardTypeChanged?.Invoke(view, EventArgs.Empty);
    }

    private static void OnSelectedKeyboardLanguageTypePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var view = (KioskKeyboardView)bindable;
        view.Rebuild();
        view.SelectedKeyboardLanguageTypeChanged?.Invoke(view, EventArgs.Empty);
    }

    private static void OnVisualStatePropertyChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var view = (KioskKeyboardView)bindable;
        view.Rebuild();
    }

    /// <summary>
    /// MaxLength of zero or less disables the limit. With MaxLength 5 and text "abcd", appending
    /// "xyz" trims the value to "x" and gives "abcdx"; with text "abcde" the call returns without a
    /// change.
    /// </summary>
    public void Append(string value)
    {
        if (string.IsNullOrEmpty(value))
            return;

        var currentText = Text ?? string.Empty;

        if (MaxLength > 0 && currentText.Length >= MaxLength)
            return;

        if (MaxLength > 0 && currentText.Length + value.Length > MaxLength)
            value = value.Substring(0, Math.Max(0, MaxLength - currentText.Length));

        Text = currentText + value;
    }

    /// <summary>
    /// Removes the final UTF-16 character; on null or empty text it does nothing, so no Changed
    /// event is raised.
    /// </summary>
    public void Backspace()
    {
        var currentText = Text ?? string.Empty;

        if (string.IsNullOrEmpty(currentText))
            return;

        Text = currentText[..^1];
    }

    public void Clear()
    {
        Text = string.Empty;
    }

    /// <summary>
    /// Setting the property triggers OnSelectedKeyboardTypePropertyChanged, which rebuilds the keys
    /// and raises SelectedKeyboardTypeChanged.
    /// </summary>
    public void ToggleKeyboardType()
    {
        SelectedKeyboardType = SelectedKeyboardType == KeyboardType.Letters
            ? KeyboardType.NumbersAndSymbols
            : KeyboardType.Letters;
    }

    /// <summary>
    /// Flips between the two language values; the property callback then rebuilds with the other
    /// flow direction and rows.
    /// </summary>
    public void ToggleLanguage()
    {
        SelectedKeyboardLanguageType = SelectedKeyboardLanguageType == KeyboardLanguageType.Fa
            ? KeyboardLanguageType.En
            : KeyboardLanguageType.Fa;
    }

    /// <summary>
    /// Flow direction is set before the keys are built, so grid column 0 lands on the right for Fa
    /// and on the left for En.
    /// </summary>
    private void Rebuild()
    {
        FlowDirection = SelectedKeyboardLanguageType == KeyboardLanguageType.Fa
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;

        BuildToolbar();
        BuildKeys();
    }

    /// <summary>
    /// Only the visible keys get columns, so each takes an equal star share: with backspace alone,
    /// one key fills the width. Because the flow direction is set on the whole view, the language
    /// key sits rightmost under Fa.
    /// </summary>
    private void BuildToolbar()
    {
        _toolbarGrid.Children.Clear();
        _toolbarGrid.ColumnDefinitions.Clear();

        var visibleViews = new List<View>();

        if (IsLanguageToggleVisible)
        {
            visibleViews.Add(
                CreateSpecialKey(
                    GetLanguageButtonText(),
                    ToggleLanguage,
                    isAccentText: true));
        }

        if (IsKeyboardTypeToggleVisible)
        {
            visibleViews.Add(
                CreateSpecialKey(
                    GetKeyboardTypeButtonText(),
                    ToggleKeyboardType,
                    isAccentText: true));
        }

        if (IsBackspaceVisible)
        {
            visibleViews.Add(
                CreateKeyBase(
                    Backspace,
                    new Image
                    {
                        WidthRequest = 40,
                        HeightRequest = 40,
                        Source = "backspace.png",
                    }
                ));
        }

        // With every toolbar key hidden, the grid is hidden rather than left as an empty row.
        if (visibleViews.Count == 0)
        {
            _toolbarGrid.IsVisible = false;
            return;
        }

        _toolbarGrid.IsVisible = true;

        for (var i = 0; i < visibleViews.Count; i++)
        {
            _toolbarGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Grid.SetColumn(visibleViews[i], i);
            _toolbarGrid.Children.Add(visibleViews[i]);
        }
    }

    /// <summary>
    /// With n character rows, rows 0 to n-1 hold them and row n holds the space bar. For English
    /// letters, with 3 rows, the space bar goes in row 3.
    /// </summary>
    private void BuildKeys()
    {
        _rowsHost.Children.Clear();
        _rowsHost.RowDefinitions.Clear();

        var rows = GetCurrentRows();

        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            _rowsHost.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            var rowView = BuildRow(rows[rowIndex]);
            Grid.SetRow(rowView, rowIndex);
            _rowsHost.Children.Add(rowView);
        }

        var spaceRowIndex = rows.Count;

        _rowsHost.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        // One star column makes the space key span the full width of the keyboard.
        var spaceRow = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
            }
        };

        var spaceKeyText = SelectedKeyboardLanguageType == KeyboardLanguageType.Fa ? " " : " ";

        // The lambda captures spaceKeyText, a local computed for this rebuild, so taps insert the
        // string chosen for the language in effect when the keys were built.
        var spaceKeyView = CreateKeyBase(
                () => Append(spaceKeyText),
                new Image
                {
                    HorizontalOptions = LayoutOptions.Center,
                    VerticalOptions = LayoutOptions.Center,
                    Source = "space_bar.png",
                });

        Grid.SetColumn(spaceKeyView, 0);
        spaceRow.Children.Add(spaceKeyView);

        Grid.SetRow(spaceRow, spaceRowIndex);
        _rowsHost.Children.Add(spaceRow);
    }

    /// <summary>
    /// Every key gets an equal star column, so rows with fewer keys have wider keys. The 7-key
    /// bottom English letter row gets wider keys than the 10-key top row.
    /// </summary>
    private View BuildRow(IReadOnlyList<string> keys)
    {
        var row = new Grid
        {
            ColumnSpacing = KeySpacing
        };

        foreach (var _ in keys)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        }

        for (var i = 0; i < keys.Count; i++)
        {
            // A fresh local per iteration gives each lambda its own character; capturing the
            // shared loop variable i instead would make every key read past the end of the list.
            var key = keys[i];

            var keyView = CreateCharacterKey(
                key,
                () => Append(key));

            Grid.SetColumn(keyView, i);
            row.Children.Add(keyView);
        }

        return row;
    }

    private View CreateCharacterKey(string text, Action action)
    {
        return CreateKey(text, action, isAccentText: false);
    }

    private View CreateSpecialKey(string text, Action action, bool isAccentText)
    {
        return CreateKey(text, action, isAccentText);
    }

    /// <summary>
    /// Accent text marks the toolbar keys; character keys use KeyTextColor. NoWrap keeps longer
    /// toolbar labels on one line.
    /// </summary>
    private TouchableView CreateKey(string text, Action action, bool isAccentText)
    {
        var label = new Label
        {
            Text = text,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            FontSize = KeyFontSize,
            TextColor = isAccentText ? AccentColor : KeyTextColor,
            LineBreakMode = LineBreakMode.NoWrap,
        };

        return CreateKeyBase(action, label);
    }

    /// <summary>
    /// Every key, whether text or image, shares this rounded Border with the current background,
    /// height and corner radius. The tap runs the supplied action through the TouchableView's
    /// Tapped event.
    /// </summary>
    private TouchableView CreateKeyBase(Action action, View content)
    {
        var border = new Border
        {
            BackgroundColor = KeyBackgroundColor,
            HeightRequest = KeyHeight,
            StrokeThickness = 0,
            Padding = new Thickness(8),
            Content = content,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
            {
                CornerRadius = new CornerRadius(KeyCornerRadius),
            },
        };

        var touchableView = new TouchableView()
        {
            Content = border,
        };

        touchableView.Tapped += (_, _) => action();
        return touchableView;
    }

    /// <summary>
    /// The fallback arm also covers En with NumbersAndSymbols and any enum value outside the
    /// declared members.
    /// </summary>
    private IReadOnlyList<IReadOnlyList<string>> GetCurrentRows()
    {
        return SelectedKeyboardLanguageType switch
        {
            KeyboardLanguageType.Fa when SelectedKeyboardType == KeyboardType.Letters => GetFaLettersRows(),
            KeyboardLanguageType.Fa when SelectedKeyboardType == KeyboardType.NumbersAndSymbols => GetFaNumbersRows(),
            KeyboardLanguageType.En when SelectedKeyboardType == KeyboardType.Letters => GetEnLettersRows(),
            _ => GetEnNumbersRows()
        };
    }

    /// <summary>
    /// Each call returns new lists, so no key data is shared between rebuilds.
    /// </summary>
    private static List<IReadOnlyList<string>> GetFaLettersRows()
    {
        return
        [
            ["چ", "ج", "ح", "خ", "ه", "ع", "غ", "ف", "ق", "ث", "ص", "ض"],
            ["گ", "ک", "م", "ن", "ت", "ا", "ل", "ب", "ی", "س", "ش"],
            ["ؤ", "ظ", "ط", "ژ", "ز", "ر", "ذ", "د", "پ", "و", "ئ"]
        ];
    }

    /// <summary>
    /// The digit rows have five keys each and the symbol row ten, so the digit keys come out twice
    /// as wide.
    /// </summary>
    private static List<IReadOnlyList<string>> GetFaNumbersRows()
    {
        return
        [
            ["۱", "۲", "۳", "۴", "۵"],
            ["۶", "۷", "۸", "۹", "۰"],
            [".", "/", "؛", "،", ":", ")", "(", "٪", "!", "؟"]
        ];
    }

    private static List<IReadOnlyList<string>> GetEnLettersRows()
    {
        return
        [
            ["Q", "W", "E", "R", "T", "Y", "U", "I", "O", "P"],
            ["A", "S", "D", "F", "G", "H", "J", "K", "L"],
            ["Z", "X", "C", "V", "B", "N", "M"]
        ];
    }

    /// <summary>
    /// Mirrors the Fa numbers layout key for key: five digits, five digits, then ten symbols.
    /// </summary>
    private static List<IReadOnlyList<string>> GetEnNumbersRows()
    {
        return
        [
            ["1", "2", "3", "4", "5"],
            ["6", "7", "8", "9", "0"],
            [".", "/", ";", ",", ":", ")", "(", "%", "!", "?"]
        ];
    }

    /// <summary>
    /// Shows the language currently selected, not the one a tap switches to.
    /// </summary>
    private string GetLanguageButtonText()
    {
        return SelectedKeyboardLanguageType == KeyboardLanguageType.Fa
                ? "فا"
                : "en";
    }

    /// <summary>
    /// The label names the layout a tap switches to. In English, Letters mode shows "Num/symbol"
    /// and the other mode shows "Letters".
    /// </summary>
    private string GetKeyboardTypeButtonText()
    {
        if (SelectedKeyboardLanguageType == KeyboardLanguageType.Fa)
        {
            return SelectedKeyboardType == KeyboardType.Letters
                ? "اعداد/علائم"
                : "حروف";
        }

        return SelectedKeyboardType == KeyboardType.Letters
            ? "Num/symbol"
            : "Letters";
    }

    /// <summary>
    /// The event fires first, then the command, and both receive the same args instance. The
    /// command runs only if CanExecute accepts those args.
    /// </summary>
    private void RaiseChanged(string oldText, string newText)
    {
        var args = new KeyboardTextChangedEventArgs(oldText, newText);

        Changed?.Invoke(this, args);

        if (ChangedCommand?.CanExecute(args) == true)
            ChangedCommand.Execute(args);
    }
}
