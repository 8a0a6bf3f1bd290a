/*
 * Turns a bound sequence into a list of display crumbs. Setting ItemsSource unhooks the old
 * collection's change event, hooks the new one if it raises change notifications, and then
 * rebuilds. Later changes to that collection, or to either of the two text colors, also rebuild.
 * Each rebuild clears Crumbs and keeps the non-blank items as trimmed strings. It then localizes
 * each one, falling back to the raw text, and gives every crumb except the last a divider and the
 * normal item color.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using CommunityToolkit.Maui.Behaviors;
using Valtetec.Kiosk.Common.MAUI.Localization;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Controls;

public partial class BreadcrumbBar : ContentView
{
    /// <summary>
    /// Holds the currently subscribed source, or null when the source raises no change
    /// notifications.
    /// </summary>
    private INotifyCollectionChanged? _observable;

    /// <summary>
    /// Cleared and refilled in place rather than replaced, so anything holding this instance sees
    /// each rebuild.
    /// </summary>
    public ObservableCollection<BreadcrumbVm> Crumbs { get; } = [];

    public BreadcrumbBar() => InitializeComponent();

    public IEnumerable? ItemsSource
    {
        get => (IEnumerable?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    public string? ArrowIcon
    {
        get => (string?)GetValue(ArrowIconProperty);
        set => SetValue(ArrowIconProperty, value);
    }

    public Color DividerColor
    {
        get => (Color)GetValue(DividerColorProperty);
        set => SetValue(DividerColorProperty, value);
    }

    public Color DividerLineColor
    {
        get => (Color)GetValue(DividerLineColorProperty);
        set => SetValue(DividerLineColorProperty, value);
    }

    public Color ItemTextColor
    {
        get => (Color)GetValue(ItemTextColorProperty);
        set => SetValue(ItemTextColorProperty, value);
    }

    public Color LastItemTextColor
    {
        get => (Color)GetValue(LastItemTextColorProperty);
        set => SetValue(LastItemTextColorProperty, value);
    }

    public static readonly BindableProperty ItemsSourceProperty =
        BindableProperty.Create(nameof(ItemsSource), typeof(IEnumerable), typeof(BreadcrumbBar), null,
            BindingMode.OneWay, propertyChanged: OnItemsSourceChanged);

    /// <summary>
    /// Unlike the two text colors, these three properties have no change callback, so changing them
    /// never rebuilds Crumbs.
    /// </summary>
    public static readonly BindableProperty ArrowIconProperty =
        BindableProperty.Create(nameof(ArrowIcon), typeof(string), typeof(BreadcrumbBar), "settings_back_arrow.png",
            BindingMode.OneWay);

    public static readonly BindableProperty DividerColorProperty =
        BindableProperty.Create(nameof(DividerColor), typeof(Color), typeof(BreadcrumbBar), Colors.Gray,
            BindingMode.OneWay);

    public static readonly BindableProperty DividerLineColorProperty =
        BindableProperty.Create(nameof(DividerLineColor), typeof(Color), typeof(BreadcrumbBar), Colors.LightGray,
            BindingMode.OneWay);

    public static readonly BindableProperty ItemTextColorProperty =
        BindableProperty.Create(nameof(ItemTextColor), typeof(Color), typeof(BreadcrumbBar), Colors.Black,
            BindingMode.OneWay, propertyChanged: (b, _, _) => ((BreadcrumbBar)b).Rebuild());

    public static readonly BindableProperty LastItemTextColorProperty =
        BindableProperty.Create(nameof(LastItemTextColor), typeof(Color), typeof(BreadcrumbBar), Colors.Gray,
            BindingMode.OneWay, propertyChanged: (b, _, _) => ((BreadcrumbBar)b).Rebuild());

    /// <summary>
    /// Detach must run before Attach, because Attach overwrites _observable. The old source is
    /// unhooked through oldValue, not through the field.
    /// </summary>
    private static void OnItemsSourceChanged(BindableObject bindable, object? oldValue, object? newValue)
    {
        var bar = (BreadcrumbBar)bindable;
        bar.Detach(oldValue);
        bar.Attach(newValue);
        bar.Rebuild();
    }

    private void Attach(object? source)
    {
        _observable = source as INotifyCollectionChanged;
        if (_observable is not null)
            _observable.CollectionChanged += OnCollectionChanged;
    }

    /// <summary>
    /// The field is reset even when the old source wasn't observable, so Attach always starts from
    /// null.
    /// </summary>
    private void Detach(object? source)
    {
        if (source is INotifyCollectionChanged obs)
            obs.CollectionChanged -= OnCollectionChanged;

        _observable = null;
    }

    /// <summary>
    /// Every change kind, including add, remove and reset, triggers a full rebuild rather than an
    /// incremental update.
    /// </summary>
    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    private void Rebuild()
    {
        // Clearing first means a null ItemsSource leaves Crumbs empty.
        Crumbs.Clear();

        var source = new List<string>();
        if (ItemsSource is not null)
        {
            foreach (var item in ItemsSource)
            {
                // Example: items {" Home ", null, "  ", "Network"} yield ["Home", "Network"].
                // Blanks are dropped before the last-item check, so a trailing blank entry can't
                // strip the last-item styling from the real final crumb.
                var value = item?.ToString();
                if (!string.IsNullOrWhiteSpace(value))
                    source.Add(value.Trim());
            }
        }

        for (var i = 0; i < source.Count; i++)
        {
            // Example: with two crumbs, the first gets a divider and ItemTextColor, and the second
            // gets no divider and LastItemTextColor.
            var isLast = i == source.Count - 1;
            // The trimmed string is the localization key. When the lookup returns null, the string
            // itself is shown.
            Crumbs.Add(new BreadcrumbVm
            {
                Text = Localization.Instance[source[i]] ?? source[i],
                ShowDivider = !isLast,
                TextColor = isLast ? LastItemTextColor : ItemTextColor
            });
        }
    }

    /// <summary>
    /// Plain holder with no change notification. Its values stay fixed once added, so updates reach
    /// the view only through a rebuild.
    /// </summary>
    public sealed class BreadcrumbVm
    {
        public string Text { get; set; } = string.Empty;
        public bool ShowDivider { get; set; }
        public Color TextColor { get; set; } = Colors.Black;
    }
}
