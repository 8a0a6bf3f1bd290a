/*
 * Provides a tappable radio button whose checked state, colors and group are bindable. Buttons
 * with a non-blank GroupName are held as weak references in a static dictionary keyed by that
 * name. Checking one walks its group's list and unchecks every other live member. Membership is
 * added on Loaded and on GroupName change, and removed on Unloaded and when the name changes. Each
 * list is locked while it is read or pruned. A change to checked also redraws the button, raises
 * CheckedChanged and, when checked, runs CheckedCommand.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace Valtetec.Kiosk.Common.MAUI.Controls;

public partial class RadioButton : ContentView
{
    // 存储所有 RadioButton 的分组
    private static readonly ConcurrentDictionary<string, List<WeakReference<RadioButton>>> Groups
        = new();

    #region Bindable Properties

    public static readonly BindableProperty TextProperty =
        BindableProperty.Create(
            nameof(Text),
            typeof(string),
            typeof(RadioButton),
            null);

    /// <summary>
    /// Two-way by default, so a bound view model also sees the unchecks that a group peer causes.
    /// </summary>
    public static readonly BindableProperty IsCheckedProperty =
        BindableProperty.Create(
            nameof(IsChecked),
            typeof(bool),
            typeof(RadioButton),
            false,
            BindingMode.TwoWay,
            propertyChanged: OnIsCheckedChanged);

    /// <summary>
    /// The empty-string default means no group; a blank or whitespace name leaves the button
    /// ungrouped.
    /// </summary>
    public static readonly BindableProperty GroupNameProperty =
        BindableProperty.Create(
            nameof(GroupName),
            typeof(string),
            typeof(RadioButton),
            string.Empty,
            BindingMode.OneWay,
            propertyChanged: OnGroupNameChanged);

    public static readonly BindableProperty ValueProperty =
        BindableProperty.Create(
            nameof(Value),
            typeof(object),
            typeof(RadioButton),
            null);

    public static readonly BindableProperty TextColorProperty =
        BindableProperty.Create(
            nameof(TextColor),
            typeof(Color),
            typeof(RadioButton),
            Colors.Black);

    public static readonly BindableProperty FontSizeProperty =
        BindableProperty.Create(
            nameof(FontSize),
            typeof(double),
            typeof(RadioButton),
            14.0);

    /// <summary>
    /// Only the two state colors redraw on change; the other appearance properties have no handler
    /// here.
    /// </summary>
    public static readonly BindableProperty CheckedColorProperty =
        BindableProperty.Create(
            nameof(CheckedColor),
            typeof(Color),
            typeof(RadioButton),
            Colors.DodgerBlue,
            propertyChanged: OnAppearanceChanged);

    public static readonly BindableProperty UncheckedColorProperty =
        BindableProperty.Create(
            nameof(UncheckedColor),
            typeof(Color),
            typeof(RadioButton),
            Colors.Gray,
            propertyChanged: OnAppearanceChanged);

    /// <summary>
    /// Typed as Command rather than ICommand, so only a Command or a subclass can be assigned.
    /// </summary>
    public static readonly BindableProperty CheckedCommandProperty =
    BindableProperty.Create(
        nameof(CheckedCommand),
        typeof(Command),
        typeof(RadioButton),
        null);
    public static readonly BindableProperty CheckedCommandParameterProperty =
    BindableProperty.Create(
        nameof(CheckedCommandParameter),
        typeof(object),
        typeof(RadioButton),
        null);
    #endregion

    #region Events

    /// <summary>
    /// Raised for both true and false, including when a group peer's check clears this button.
    /// </summary>
    public event System.EventHandler<bool> CheckedChanged;

    #endregion

    #region Constructor

    public RadioButton()
    {
        InitializeComponent();

        var tapGesture = new TapGestureRecognizer();
        // A tap only ever checks; a checked button stays checked until a peer is checked or
        // IsChecked is set in code.
        tapGesture.Tapped += (_, _) =>
        {
            if (IsEnabled && !IsChecked)
            {
                IsChecked = true;
            }
        };
        GestureRecognizers.Add(tapGesture);

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;

        // Applies the default colors once the XAML parts exist; UpdateVisualState returns early if
        // they are null.
        UpdateVisualState();
    }

    #endregion

    #region Public Properties

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public bool IsChecked
    {
        get => (bool)GetValue(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }

    public string GroupName
    {
        get => (string)GetValue(GroupNameProperty);
        set => SetValue(GroupNameProperty, value);
    }

    public object Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public Color TextColor
    {
        get => (Color)GetValue(TextColorProperty);
        set => SetValue(TextColorProperty, value);
    }

    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    public Color CheckedColor
    {
        get => (Color)GetValue(CheckedColorProperty);
        set => SetValue(CheckedColorProperty, value);
    }

    public Color UncheckedColor
    {
        get => (Color)GetValue(UncheckedColorProperty);
        set => SetValue(UncheckedColorProperty, value);
    }

    public Command CheckedCommand
    {
        get => (Command)GetValue(CheckedCommandProperty);
        set => SetValue(CheckedCommandProperty, value);
    }
    public object CheckedCommandParameter
    {
        get => GetValue(CheckedCommandParameterProperty);
        set => SetValue(CheckedCommandParameterProperty, value);
    }
    #endregion

    #region Property Changed Handlers

    /// <summary>
    /// Peers are unchecked first, so their CheckedChanged(false) events fire before this button's
    /// CheckedChanged(true).
    /// </summary>
    private static void OnIsCheckedChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var radioButton = (RadioButton)bindable;
        var isChecked = (bool)newValue;

        if (isChecked)
        {
            radioButton.UncheckOthersInGroup();
        }

        radioButton.UpdateVisualState();
        radioButton.CheckedChanged?.Invoke(radioButton, isChecked);
        // 触发命令
        if (isChecked)
        {
            // Falls back to Value when no parameter is set: with a null parameter and Value "A",
            // CanExecute and Execute both receive "A".
            if (radioButton.CheckedCommand?.CanExecute(radioButton.CheckedCommandParameter ?? radioButton.Value) == true)
            {
                radioButton.CheckedCommand.Execute(radioButton.CheckedCommandParameter ?? radioButton.Value);
            }
        }
    }

    /// <summary>
    /// Moves the button between groups even before it is loaded; a blank new name just removes it
    /// from the old group.
    /// </summary>
    private static void OnGroupNameChanged(BindableObject bindable, object oldValue, object newValue)
    {
        var radioButton = (RadioButton)bindable;
        // On the first change the old value is the empty default, which UnregisterFromGroup
        // ignores.
        radioButton.UnregisterFromGroup(oldValue as string);
        radioButton.RegisterToGroup();
    }

    private static void OnAppearanceChanged(BindableObject bindable, object oldValue, object newValue)
    {
        ((RadioButton)bindable).UpdateVisualState();
    }

    #endregion

    #region Lifecycle Handlers

    /// <summary>
    /// Re-registers because Unloaded removed the button, for example when a page is shown again.
    /// </summary>
    private void OnLoaded(object sender, System.EventArgs e)
    {
        RegisterToGroup();
        UpdateVisualState();
    }

    private void OnUnloaded(object sender, EventArgs e)
    {
        // Uses the current name, since any earlier name was already left in OnGroupNameChanged.
        UnregisterFromGroup(GroupName);
    }

    #endregion

    #region Group Management

    /// <summary>
    /// Adds this button to its group's list under a lock, pruning dead references and skipping it
    /// if it is already present.
    /// </summary>
    private void RegisterToGroup()
    {
        if (string.IsNullOrWhiteSpace(GroupName))
            return;

        // Creates an empty list on first use of a name; lists stay in the dictionary even after
        // they become empty.
        var list = Groups.GetOrAdd(GroupName, _ => []);

        // The dictionary is concurrent but the List inside is not, so every read or write of it
        // happens under this lock.
        lock (list)
        {
            // 清理已被 GC 的引用
            CleanupDeadReferences(list);

            // 避免重复添加
            if (!list.Any(wr => wr.TryGetTarget(out var rb) && rb == this))
            {
                // The check above keeps a Loaded that follows a GroupName change from adding the
                // same button twice.
                list.Add(new WeakReference<RadioButton>(this));
            }
        }
    }

    private void UnregisterFromGroup(string groupName)
    {
        if (string.IsNullOrWhiteSpace(groupName))
            return;

        if (!Groups.TryGetValue(groupName, out var list))
            return;

        lock (list)
        {
            // Also drops references whose buttons have been collected.
            list.RemoveAll(wr => !wr.TryGetTarget(out var rb) || rb == this);
        }
    }

    /// <summary>
    /// Clears IsChecked on every other live button in the same group.
    /// </summary>
    private void UncheckOthersInGroup()
    {
        if (string.IsNullOrWhiteSpace(GroupName))
            return;

        if (!Groups.TryGetValue(GroupName, out var list))
            return;

        lock (list)
        {
            CleanupDeadReferences(list);

            foreach (var wr in list)
            {
                // Skips peers that are already unchecked, so they raise no extra CheckedChanged.
                if (wr.TryGetTarget(out var rb) && rb != this && rb.IsChecked)
                {
                    // This runs the peer's OnIsCheckedChanged with false, which does not touch the
                    // group, so the walk does not recurse.
                    rb.IsChecked = false;
                }
            }
        }
    }

    /// <summary>
    /// Removes entries whose targets have been garbage-collected.
    /// </summary>
    private static void CleanupDeadReferences(List<WeakReference<RadioButton>> list)
    {
        list.RemoveAll(wr => !wr.TryGetTarget(out _));
    }

    #endregion

    #region Visual State

    /// <summary>
    /// Redraws the ring and dot from the current state and dims the whole control to half opacity
    /// when disabled.
    /// </summary>
    private void UpdateVisualState()
    {
        // 确保 UI 元素已初始化
        if (OuterCircle == null || InnerDot == null)
            return;

        // The ring takes the checked or unchecked color; the dot always uses CheckedColor but is
        // hidden when unchecked.
        var currentColor = IsChecked ? CheckedColor : UncheckedColor;

        OuterCircle.Stroke = currentColor;
        InnerDot.BackgroundColor = CheckedColor;
        InnerDot.IsVisible = IsChecked;

        // 禁用状态透明度
        Opacity = IsEnabled ? 1.0 : 0.5;
    }

    #endregion
}
