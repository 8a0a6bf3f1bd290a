/*
 * A touch number pad for a MAUI screen that keeps a formatted Text and a parsed long? Value in
 * step and reports edits through events and commands. Key taps go to AppendDigit, Backspace or
 * Submit, and every edit ends in SetRawDigits. SetRawDigits strips the text to digits, trims it to
 * MaxLength, adds thousands separators if asked, and writes Text and Value while _isInternalUpdate
 * is set, so their change callbacks do not feed back into each other. When Text or Value is set
 * from outside, its callback derives the other property instead. Visual properties and Variant
 * rebuild the key grid, and UpdateDisplay restyles the submit key from CanSubmit after each
 * change.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using System.Windows.Input;
using Application = Microsoft.Maui.Controls.Application;
using ColumnDefinition = Microsoft.Maui.Controls.ColumnDefinition;
using ColumnDefinitionCollection = Microsoft.Maui.Controls.ColumnDefinitionCollection;
using IShape = Microsoft.Maui.Graphics.IShape;
using RowDefinition = Microsoft.Maui.Controls.RowDefinition;
using View = Microsoft.Maui.Controls.View;

namespace Valtetec.Kiosk.Common.MAUI.Controls
{
    /// <summary>
    /// Text and Value are both two-way bindable. Code that sets either one from outside gets the
    /// other recomputed, but only a change to Text raises Changed.
    /// </summary>
    public class NumericKeyboardView : ContentView
    {
        /// <summary>
        /// Outer container that holds only the key grid. Its Spacing is read from KeySpacing once
        /// in the constructor and is not updated when KeySpacing changes later.
        /// </summary>
        private readonly VerticalStackLayout _root;

        /// <summary>
        /// Created once and reused. Rebuild empties its children and its row and column definitions
        /// before each layout is built into it.
        /// </summary>
        private readonly Grid _keyboardGrid;
        /// <summary>
        /// Replaced by a new instance on every Rebuild. UpdateDisplay always styles the current
        /// instance, even when the active layout does not place it in the grid.
        /// </summary>
        private TouchableView _submitButton;
        /// <summary>
        /// Created once in the constructor, so its height, corner radius and tint come from the
        /// property values at that moment.
        /// </summary>
        private readonly TouchableView _backspaceButton;

        /// <summary>
        /// While true, OnTextChanged only refreshes the display and OnValueChanged does nothing.
        /// This lets one method write both Text and Value without each callback recomputing the
        /// other.
        /// </summary>
        private bool _isInternalUpdate;
        /// <summary>
        /// Runs BackspaceFormatted, so each execution removes only the last digit rather than
        /// emptying the input.
        /// </summary>
        private readonly ICommand _clearCommand;

        /// <summary>
        /// Raised after every keypad edit and after any outside change to Text, with the current
        /// Value attached.
        /// </summary>
        public event EventHandler<NumericKeyboardTextChangedEventArgs>? Changed;
        /// <summary>
        /// Raised by Submit only when CanSubmit passes, before SubmitCommand runs.
        /// </summary>
        public event EventHandler? Submitted;

        public NumericKeyboardVariant Variant
        {
            get => (NumericKeyboardVariant)GetValue(VariantProperty);
            set => SetValue(VariantProperty, value);
        }

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public long? Value
        {
            get => (long?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public ICommand? ChangedCommand
        {
            get => (ICommand?)GetValue(ChangedCommandProperty);
            set => SetValue(ChangedCommandProperty, value);
        }

        public ICommand? SubmitCommand
        {
            get => (ICommand?)GetValue(SubmitCommandProperty);
            set => SetValue(SubmitCommandProperty, value);
        }

        public NumericKeyboardLanguageType SelectedKeyboardLanguageType
        {
            get => (NumericKeyboardLanguageType)GetValue(SelectedKeyboardLanguageTypeProperty);
            set => SetValue(SelectedKeyboardLanguageTypeProperty, value);
        }

        public string SubmitText
        {
            get => (string)GetValue(SubmitTextProperty);
            set => SetValue(SubmitTextProperty, value);
        }

        public bool AutoFormat
        {
            get => (bool)GetValue(AutoFormatProperty);
            set => SetValue(AutoFormatProperty, value);
        }

        public int MaxLength
        {
            get => (int)GetValue(MaxLengthProperty);
            set => SetValue(MaxLengthProperty, value);
        }

        public bool SubmitWhenHasValueOnly
        {
            get => (bool)GetValue(SubmitWhenHasValueOnlyProperty);
            set => SetValue(SubmitWhenHasValueOnlyProperty, value);
        }

        public double KeySpacing
        {
            get => (double)GetValue(KeySpacingProperty);
            set => SetValue(KeySpacingProperty, value);
        }

        public double KeyHeight
        {
            get => (double)GetValue(KeyHeightProperty);
            set => SetValue(KeyHeightProperty, value);
        }

        public float KeyCornerRadius
        {
            get => (float)GetValue(KeyCornerRadiusProperty);
            set => SetValue(KeyCornerRadiusProperty, value);
        }

        public Color KeyTextColor
        {
            get => (Color)GetValue(KeyTextColorProperty);
            set => SetValue(KeyTextColorProperty, value);
        }

        public Color SubmitBackgroundColor
        {
            get => (Color)GetValue(SubmitBackgroundColorProperty);
            set => SetValue(SubmitBackgroundColorProperty, value);
        }

        public Color SubmitTextColor
        {
            get => (Color)GetValue(SubmitTextColorProperty);
            set => SetValue(SubmitTextColorProperty, value);
        }

        public Color DisplayBackgroundColor
        {
            get => (Color)GetValue(DisplayBackgroundColorProperty);
            set => SetValue(DisplayBackgroundColorProperty, value);
        }

        public Color DisplayTextColor
        {
            get => (Color)GetValue(DisplayTextColorProperty);
            set => SetValue(DisplayTextColorProperty, value);
        }

        public bool IsSubmitEnabled
        {
            get => (bool)GetValue(IsSubmitEnabledProperty);
            set => SetValue(IsSubmitEnabledProperty, value);
        }


        public NumericKeyboardView()
        {
            // Bound to BackspaceFormatted here and exposed through ClearCommand.
            _clearCommand = new RelayCommand(BackspaceFormatted);

            // Both keys are created before Rebuild runs, so UpdateDisplay always finds a submit
            // key to style and the right-hand backspace layout has a key to place.
            _backspaceButton = CreateBackspaceKey();
            _keyboardGrid = new Grid();
            _submitButton = CreateSubmitKey();


            // Spacing is taken from KeySpacing's default value here, because no property has been
            // changed yet.
            _root = new VerticalStackLayout { Spacing = KeySpacing };
            _root.Children.Add(_keyboardGrid);

            Content = _root;

            // Builds the default layout and styles the submit key. Setting the default Text to
            // empty then yields a null Value.
            Rebuild();
            UpdateValueFromText();
        }

        private static void OnTextChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Outside writes derive Value from the new text and raise Changed with the real old
            // and new text. Writes made by SetRawDigits or UpdateTextFromValue only refresh the
            // submit key's state.
            var keyboard = (NumericKeyboardView)bindable;

            if (keyboard._isInternalUpdate)
            {
                keyboard.UpdateDisplay();
                return;
            }

            // Text set from outside is not reformatted. Only its digits are parsed into Value, so
            // "1,234" gives 1234.
            keyboard.UpdateValueFromText();
            keyboard.UpdateDisplay();
            keyboard.RaiseChanged(oldValue as string ?? string.Empty, newValue as string ?? string.Empty);
        }

        private static void OnValueChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var keyboard = (NumericKeyboardView)bindable;

            // The caller that set the flag is already keeping Text consistent, so the text is not
            // regenerated here.
            if (keyboard._isInternalUpdate)
            {
                return;
            }

            // The new Value is turned back into text; for example, 1234567 becomes "1,234,567"
            // when AutoFormat is on. That write happens under the internal flag, so it raises no
            // Changed event.
            keyboard.UpdateTextFromValue();
            keyboard.UpdateDisplay();
        }

        private static void OnLanguageChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var keyboard = (NumericKeyboardView)bindable;
            // Fa gives right-to-left flow and every other value gives left-to-right. The keys are
            // then rebuilt so they pick up the new direction.
            keyboard.FlowDirection = keyboard.SelectedKeyboardLanguageType == NumericKeyboardLanguageType.Fa ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            keyboard.UpdateDisplay();
            keyboard.Rebuild();
        }

        private static void OnVisualPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            // Any look-related property, Variant, AutoFormat and the submit rules all come here. A
            // full rebuild means that key sizes, colours and the submit label reflect the new
            // values.
            var keyboard = (NumericKeyboardView)bindable;
            keyboard.Rebuild();
            keyboard.UpdateDisplay();
        }


        public void AppendDigit(string digit)
        {
            // Null, empty and whitespace input are ignored. Other non-digit text is appended, but
            // SetRawDigits later strips it.
            if (string.IsNullOrWhiteSpace(digit))
            {
                return;
            }

            // Works on the stripped digits and not the shown text, so separators do not count
            // toward MaxLength.
            var raw = GetRawDigits(Text);

            // A MaxLength of 0 or less means no limit. For example, with MaxLength 4 and Text
            // "1,234" the raw text "1234" already has four digits, so the key press is dropped.
            if (MaxLength > 0 && raw.Length >= MaxLength)
            {
                return;
            }

            raw += digit;
            var rawValue = KeepDigitsOnly(raw);
            // Rejects a digit that would push the number past long's range. For example, appending
            // a digit to a 19-digit value near long.MaxValue fails TryParse and leaves the input
            // unchanged.
            if (rawValue.Length > 0 && !long.TryParse(rawValue, out _))
            {
                return;
            }

            SetRawDigits(raw);
        }

        public void Backspace()
        {
            BackspaceFormatted();
        }

        public void Clear()
        {
            SetRawDigits(string.Empty);
        }

        public void Submit()
        {
            // Submitted and SubmitCommand are both skipped while CanSubmit returns false.
            if (!CanSubmit())
            {
                return;
            }

            Submitted?.Invoke(this, EventArgs.Empty);
            // The command receives the current Value, which may be null when
            // SubmitWhenHasValueOnly is false.
            if (SubmitCommand?.CanExecute(Value) == true)
            {
                SubmitCommand.Execute(Value);
            }
        }


        /// <summary>
        /// Clears the grid so the same backspace instance can be placed again without being added
        /// twice. Each rebuild makes new digit keys and a new submit key, while the backspace key
        /// keeps the state it was created with.
        /// </summary>
        private void Rebuild()
        {
            // The submit key is recreated before the variant builders run, so the layout that
            // places it uses the current SubmitText and colours.
            _keyboardGrid.Children.Clear();
            _submitButton = CreateSubmitKey();
            _keyboardGrid.RowDefinitions.Clear();
            _keyboardGrid.ColumnDefinitions.Clear();

            // Any value other than these two leaves the grid empty.
            switch (Variant)
            {
                case NumericKeyboardVariant.SubmitBottom:
                    BuildSubmitBottomKeyboard();
                    break;
                case NumericKeyboardVariant.BackspaceRight:
                    BuildBackspaceRightKeyboard();
                    break;
            }

            UpdateDisplay();
        }

        private void BuildSubmitBottomKeyboard()
        {
            _keyboardGrid.Children.Clear();
            _keyboardGrid.RowDefinitions.Clear();
            _keyboardGrid.ColumnDefinitions.Clear();

            // The spacing matches the height of the backspace key, which spans two rows plus one
            // gap.
            _keyboardGrid.RowSpacing = KeySpacing;
            _keyboardGrid.ColumnSpacing = KeySpacing;

            // This layout has three equal-width columns and four rows sized to their keys. It has
            // no backspace key, so the number can only be shortened through Backspace() or
            // ClearCommand.
            for (var index = 0; index < 3; index++)
            {
                _keyboardGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            }

            for (var index = 0; index < 4; index++)
            {
                _keyboardGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }

            // Digits descend from the column-0 side row by row, ending with 1 in the third row.
            string[][] digitRows =
            [
                ["9", "8", "7"],
                ["6", "5", "4"],
                ["3", "2", "1"],
            ];

            for (var row = 0; row < digitRows.Length; row++)
            {
                for (var col = 0; col < digitRows[row].Length; col++)
                {
                    var digit = digitRows[row][col];
                    var key = CreateDigitKey(digit, digit);
                    Grid.SetRow(key, row);
                    Grid.SetColumn(key, col);
                    _keyboardGrid.Children.Add(key);
                }
            }

            var zeroKey = CreateDigitKey("0", "0");

            // The submit key spans columns 0 and 1 of the last row, and zero takes column 2.
            Grid.SetRow(_submitButton, 3);
            Grid.SetColumn(_submitButton, 0);
            Grid.SetColumnSpan(_submitButton, 2);

            _keyboardGrid.Children.Add(zeroKey);
            Grid.SetRow(zeroKey, 3);
            Grid.SetColumn(zeroKey, 2);

            _keyboardGrid.Children.Add(_submitButton);
        }

        private void BuildBackspaceRightKeyboard()
        {
            // This layout has four equal-width columns and three rows. Column 0 holds the
            // backspace key and zero, and columns 1 to 3 hold the digits 1 to 9.
            _keyboardGrid.RowSpacing = KeySpacing;
            _keyboardGrid.ColumnSpacing = KeySpacing;

            for (var index = 0; index < 4; index++)
            {
                _keyboardGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            }

            for (var index = 0; index < 3; index++)
            {
                _keyboardGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }

            string[][] digitRows =
            [
                ["1", "2", "3"],
                ["4", "5", "6"],
                ["7", "8", "9"],
            ];

            for (var row = 0; row < digitRows.Length; row++)
            {
                for (var col = 0; col < digitRows[row].Length; col++)
                {
                    var digit = digitRows[row][col];
                    var key = CreateDigitKey(digit, digit);
                    Grid.SetRow(key, row);
                    // The offset of one column leaves column 0 free for backspace and zero.
                    Grid.SetColumn(key, col + 1);
                    _keyboardGrid.Children.Add(key);
                }
            }

            // Backspace fills rows 0 and 1 of column 0, and zero sits below it in row 2. The
            // submit key made by Rebuild is not added here, so this layout shows no submit key.
            Grid.SetRow(_backspaceButton, 0);
            Grid.SetColumn(_backspaceButton, 0);
            Grid.SetRowSpan(_backspaceButton, 2);
            // This is the same instance on every rebuild, and it is safe to add again because
            // Rebuild has already cleared the grid.
            _keyboardGrid.Children.Add(_backspaceButton);

            var zeroButton = CreateDigitKey("0", "0");

            Grid.SetRow(zeroButton, 2);
            Grid.SetColumn(zeroButton, 0);

            _keyboardGrid.Children.Add(zeroButton);
        }

        /// <summary>
        /// displayText is what the key shows and digitValue is what a tap appends. Every call site
        /// passes the same digit for both.
        /// </summary>
        private TouchableView CreateDigitKey(string displayText, string digitValue)
        {
            var label = new Label
            {
                Text = displayText,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                FontFamily = "IRANSansXFA700",
                FontSize = 100,
                TextColor = KeyTextColor
            };

            var border = new Border
            {
                BackgroundColor = Colors.White,
                HeightRequest = KeyHeight,
                Content = label,
                StrokeShape = new RoundRectangle { CornerRadius = new(KeyCornerRadius) }
            };

            // When the application's resources hold this key, that colour at 10% alpha replaces
            // the white background.
            if (Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue("SuccessDark100", out var successDarkColor) == true)
            {
                border.Background = ((Color)successDarkColor).WithAlpha(0.1f);
            }


            var button = new TouchableView { Content = border };
            button.Tapped += OnTapped;

            return button;

            // The local handler captures digitValue, so each key appends its own digit.
            void OnTapped(object? sender, TappedEventArgs args)
            {
                AppendDigit(digitValue);
            }
        }


        /// <summary>
        /// Built again on every rebuild, so the label text and colours are read from the property
        /// values at that moment.
        /// </summary>
        private TouchableView CreateSubmitKey()
        {
            // The arrow image is turned 180 degrees and tinted with SubmitTextColor so that it
            // matches the label.
            var image = new Image
            {
                WidthRequest = 60,
                Source = "arrow.png",
                Rotation = 180,
            };

            image.Behaviors.Add(new CommunityToolkit.Maui.Behaviors.IconTintColorBehavior() { TintColor = SubmitTextColor });

            var label = new Label
            {
                FontFamily = "IRANSansXFA700",
                Text = SubmitText,
                FontSize = 60,
                TextColor = SubmitTextColor,
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Center
            };

            // Two auto-width columns keep the icon and label together as a centred group inside
            // the key.
            var content = new Grid
            {
                ColumnSpacing = 10,
                ColumnDefinitions =
                [
                    new(GridLength.Auto),
                    new(GridLength.Auto)
                ],
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                Children =
                {
                    image,
                    label,
                }
            };

            Grid.SetColumn(image, 0);
            Grid.SetColumn(label, 1);




            // BackgroundColor here is the enabled colour. UpdateDisplay fades it once CanSubmit
            // returns false.
            var border = new Border
            {
                BackgroundColor = SubmitBackgroundColor,
                HeightRequest = KeyHeight,
                StrokeThickness = 0,
                Content = content,
                StrokeShape = new RoundRectangle { CornerRadius = new(KeyCornerRadius) }
            };

            var button = new TouchableView { Content = border };

            CanSubmit();

            button.Tapped += OnTapped;

            return button;

            // A tap goes through Submit, so CanSubmit is checked again at tap time.
            void OnTapped(object? sender, TappedEventArgs args)
            {
                Submit();
            }
        }

        private TouchableView CreateBackspaceKey()
        {
            var image = new Image
            {
                WidthRequest = 80,
                Source = "backspace.png"
            };

            // The height covers two key rows plus the gap between them. With the defaults this is
            // 220 × 2 + 16 = 456.
            var border = new Border
            {
                BackgroundColor = Colors.White,
                HeightRequest = (KeyHeight * 2) + KeySpacing,
                Content = image,
                StrokeShape = new RoundRectangle { CornerRadius = new(KeyCornerRadius) }
            };

            // Same resource-based tint as the digit keys.
            if (Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue("SuccessDark100", out var successDarkColor) == true)
            {
                border.Background = ((Color)successDarkColor).WithAlpha(0.1f);
            }

            var button = new TouchableView { Content = border };
            button.Tapped += OnTapped;

            return button;

            void OnTapped(object? sender, TappedEventArgs args)
            {
                Backspace();
            }
        }

        private void BackspaceFormatted()
        {
            // Works on the stripped digits, so with Text "1,234" the raw text "1234" becomes "123"
            // and is shown as "123".
            var raw = GetRawDigits(Text);

            // Backspace on an empty input does nothing and raises no Changed event.
            if (string.IsNullOrEmpty(raw))
            {
                return;
            }

            raw = raw[..^1];

            SetRawDigits(raw);
        }

        private void SetRawDigits(string rawDigits)
        {
            // Strips the input first, so any non-digit text that reaches here is discarded rather
            // than stored.
            rawDigits = KeepDigitsOnly(rawDigits);

            // Trims the value rather than rejecting it, keeping the leading MaxLength digits.
            if (MaxLength > 0 && rawDigits.Length > MaxLength)
            {
                rawDigits = rawDigits[..MaxLength];
            }

            // With AutoFormat on, leading zeros disappear through the parse. For example, "007" is
            // shown as "7", and typing 0 twice gives "00", which is shown as "0".
            var displayText = AutoFormat ? FormatNumber(rawDigits) : rawDigits;

            // Both writes happen with the flag set, so OnTextChanged only refreshes the display
            // and OnValueChanged skips recomputing Text.
            _isInternalUpdate = true;

            try
            {
                Text = displayText;
                // An empty input, or one that overflows long, leaves Value null.
                Value = string.IsNullOrWhiteSpace(rawDigits) || !long.TryParse(rawDigits, out var parsed) ? null : parsed;
            }
            finally
            {
                // Resetting in finally keeps the flag from staying set if a property callback or
                // binding throws.
                _isInternalUpdate = false;
            }

            UpdateDisplay();
            // Changed is raised once per edit, with an empty string as the old text and the text
            // now shown as the new text.
            RaiseChanged(string.Empty, Text);
        }

        private void UpdateValueFromText()
        {
            var raw = GetRawDigits(Text);

            _isInternalUpdate = true;

            try
            {
                // Only Value is written here, under the internal flag, so Text is not rewritten to
                // match the parsed number.
                Value = string.IsNullOrWhiteSpace(raw) || !long.TryParse(raw, out var parsed) ? null : parsed;
            }
            finally
            {
                _isInternalUpdate = false;
            }
        }

        private void UpdateTextFromValue()
        {
            // A null Value clears the text.
            var raw = Value?.ToString() ?? string.Empty;
            var formatted = AutoFormat ? FormatNumber(raw) : raw;

            _isInternalUpdate = true;

            try
            {
                Text = formatted;
            }
            finally
            {
                _isInternalUpdate = false;
            }
        }

        private void UpdateDisplay()
        {
            // The disabled state blocks taps through both IsEnabled and InputTransparent, and also
            // shows it visually.
            var canSubmit = CanSubmit();
            _submitButton.IsEnabled = canSubmit;
            _submitButton.InputTransparent = !canSubmit;
            var border = _submitButton.Content as Border;
            if (border != null)
            {
                // When disabled, the key uses the submit colour at 45% alpha and the whole key at
                // 70% opacity.
                border.BackgroundColor = canSubmit ? SubmitBackgroundColor : SubmitBackgroundColor.WithAlpha(0.45f);
                border.Opacity = canSubmit ? 1d : 0.7d;
            }
        }

        private bool CanSubmit()
        {
            // IsSubmitEnabled overrides the value check below.
            if (!IsSubmitEnabled)
            {
                return false;
            }

            if (SubmitWhenHasValueOnly)
            {
                // With the default settings, null and 0 both block submit and 5 allows it.
                // Negative values cannot come from the keypad but could be bound through Value.
                return Value.HasValue && Value.Value > 0;
            }

            return true;
        }

        private void RaiseChanged(string oldText, string newText)
        {
            // The args carry Value as it is after the edit.
            var args = new NumericKeyboardTextChangedEventArgs(oldText, newText, Value);
            Changed?.Invoke(this, args);

            // The command is only executed when CanExecute accepts the same args object.
            if (ChangedCommand?.CanExecute(args) == true)
            {
                ChangedCommand.Execute(args);
            }
        }

        private static string GetRawDigits(string text)
        {
            // Null, empty and whitespace give an empty string. Other text keeps only its digits,
            // so "1,234" gives "1234".
            return string.IsNullOrWhiteSpace(text)
                ? string.Empty
                : KeepDigitsOnly(text);
        }

        /// <summary>
        /// Keeps any character char.IsDigit accepts as its ASCII digit, and drops separators and
        /// every other character.
        /// </summary>
        private static string KeepDigitsOnly(string value)
        {
            // For example, "1,234" becomes "1234". Each kept character is mapped back to '0' plus
            // its numeric value.
            return new string([.. value.Where(char.IsDigit).Select(c => (char)('0' + (int)char.GetNumericValue(c)))]);
        }

        private static string FormatNumber(string rawDigits)
        {
            if (string.IsNullOrWhiteSpace(rawDigits))
            {
                return string.Empty;
            }

            // Digits that overflow long are returned unformatted.
            if (!long.TryParse(rawDigits, out var number))
            {
                return rawDigits;
            }

            // The invariant culture always uses commas for grouping, for example "1234567" becomes
            // "1,234,567". The "0" in the pattern keeps a single zero visible, so the value 0 is
            // shown as "0".
            return number.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Executing this command removes one trailing digit. Clear() is the method that empties
        /// the input.
        /// </summary>
        public ICommand ClearCommand => _clearCommand;

        public static readonly BindableProperty VariantProperty =
            BindableProperty.Create(
                nameof(Variant),
                typeof(NumericKeyboardVariant),
                typeof(NumericKeyboardView),
                NumericKeyboardVariant.SubmitBottom,
                propertyChanged: OnVisualPropertyChanged);

        public static readonly BindableProperty TextProperty =
            BindableProperty.Create(
                nameof(Text),
                typeof(string),
                typeof(NumericKeyboardView),
                string.Empty,
                BindingMode.TwoWay,
                propertyChanged: OnTextChanged);

        public static readonly BindableProperty ValueProperty =
            BindableProperty.Create(
                nameof(Value),
                typeof(long?),
                typeof(NumericKeyboardView),
                null,
                BindingMode.TwoWay,
                propertyChanged: OnValueChanged);

        public static readonly BindableProperty ChangedCommandProperty =
            BindableProperty.Create(
                nameof(ChangedCommand),
                typeof(ICommand),
                typeof(NumericKeyboardView));

        public static readonly BindableProperty SubmitCommandProperty =
            BindableProperty.Create(
                nameof(SubmitCommand),
                typeof(ICommand),
                typeof(NumericKeyboardView));

        public static readonly BindableProperty SelectedKeyboardLanguageTypeProperty =
            BindableProperty.Create(
                nameof(SelectedKeyboardLanguageType),
                typeof(NumericKeyboardLanguageType),
                typeof(NumericKeyboardView),
                NumericKeyboardLanguageType.Fa,
                BindingMode.TwoWay,
                propertyChanged: OnLanguageChanged);

        public static readonly BindableProperty SubmitTextProperty =
            BindableProperty.Create(
                nameof(SubmitText),
                typeof(string),
                typeof(NumericKeyboardView),
                "تایید مبلغ",
                propertyChanged: OnVisualPropertyChanged);

        public static readonly BindableProperty AutoFormatProperty =
            BindableProperty.Create(
                nameof(AutoFormat),
                typeof(bool),
                typeof(NumericKeyboardView),
                true,
                propertyChanged: OnVisualPropertyChanged);

        /// <summary>
        /// The default of 0 means unlimited. Changing this property triggers no callback, so
        /// existing text is only trimmed on the next edit.
        /// </summary>
        public static readonly BindableProperty MaxLengthProperty =
            BindableProperty.Create(
                nameof(MaxLength),
                typeof(int),
                typeof(NumericKeyboardView),
                0);

        /// <summary>
        /// With the default of true, submit needs a Value greater than zero.
        /// </summary>
        public static readonly BindableProperty SubmitWhenHasValueOnlyProperty =
            BindableProperty.Create(
                nameof(SubmitWhenHasValueOnly),
                typeof(bool),
                typeof(NumericKeyboardView),
                true,
                propertyChanged: OnVisualPropertyChanged);

        /// <summary>
        /// Drives row and column gaps and the backspace key's height.
        /// </summary>
        public static readonly BindableProperty KeySpacingProperty =
            BindableProperty.Create(
                nameof(KeySpacing),
                typeof(double),
                typeof(NumericKeyboardView),
                16d,
                propertyChanged: OnVisualPropertyChanged);

        /// <summary>
        /// The height of each key. The backspace key also uses it for its two-row height.
        /// </summary>
        public static readonly BindableProperty KeyHeightProperty =
            BindableProperty.Create(
                nameof(KeyHeight),
                typeof(double),
                typeof(NumericKeyboardView),
                220d,
                propertyChanged: OnVisualPropertyChanged);

        public static readonly BindableProperty KeyCornerRadiusProperty =
            BindableProperty.Create(
                nameof(KeyCornerRadius),
                typeof(float),
                typeof(NumericKeyboardView),
                18f,
                propertyChanged: OnVisualPropertyChanged);

        public static readonly BindableProperty KeyTextColorProperty =
            BindableProperty.Create(
                nameof(KeyTextColor),
                typeof(Color),
                typeof(NumericKeyboardView),
                Color.FromArgb("#00352C"),
                propertyChanged: OnVisualPropertyChanged);

        public static readonly BindableProperty SubmitBackgroundColorProperty =
            BindableProperty.Create(
                nameof(SubmitBackgroundColor),
                typeof(Color),
                typeof(NumericKeyboardView),
                Color.FromArgb("#2E9B84"),
                propertyChanged: OnVisualPropertyChanged);

        public static readonly BindableProperty SubmitTextColorProperty =
            BindableProperty.Create(
                nameof(SubmitTextColor),
                typeof(Color),
                typeof(NumericKeyboardView),
                Colors.White,
                propertyChanged: OnVisualPropertyChanged);

        /// <summary>
        /// The view's shown code never reads this property or DisplayTextColor, so changing them
        /// only triggers a rebuild.
        /// </summary>
        public static readonly BindableProperty DisplayBackgroundColorProperty =
            BindableProperty.Create(
                nameof(DisplayBackgroundColor),
                typeof(Color),
                typeof(NumericKeyboardView),
                Colors.White,
                propertyChanged: OnVisualPropertyChanged);

        public static readonly BindableProperty DisplayTextColorProperty =
            BindableProperty.Create(
                nameof(DisplayTextColor),
                typeof(Color),
                typeof(NumericKeyboardView),
                Color.FromArgb("#20242A"),
                propertyChanged: OnVisualPropertyChanged);

        /// <summary>
        /// Turning this off disables the submit key whatever the current Value is.
        /// </summary>
        public static readonly BindableProperty IsSubmitEnabledProperty =
            BindableProperty.Create(
                nameof(IsSubmitEnabled),
                typeof(bool),
                typeof(NumericKeyboardView),
                true,
                propertyChanged: OnVisualPropertyChanged);


        /// <summary>
        /// OnLanguageChanged maps Fa to right-to-left flow and En to left-to-right.
        /// </summary>
        public enum NumericKeyboardLanguageType
        {
            Fa = 0,
            En = 1
        }
    }
}
