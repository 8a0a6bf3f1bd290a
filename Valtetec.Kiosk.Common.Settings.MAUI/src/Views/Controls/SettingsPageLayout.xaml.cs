/*
 * A reusable settings-page frame that exposes bindable properties for the title, breadcrumbs,
 * header variant, content padding and an optional hint panel. ShowHint follows HintContent through
 * a property-changed callback, while OpenHintCommand only sets IsHintOpen to true. Once loaded,
 * the layout finds its nearest enclosing page and hides the NavigationPage and Shell navigation
 * bars on it.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Controls;

public partial class SettingsPageLayout : ContentView
{
	public static readonly BindableProperty BreadcrumbsProperty =
		BindableProperty.Create(nameof(Breadcrumbs), typeof(System.Collections.IEnumerable), typeof(SettingsPageLayout), default);

	public static readonly BindableProperty VariantProperty =
		BindableProperty.Create(nameof(Variant), typeof(SettingsHeaderVariant), typeof(SettingsPageLayout), SettingsHeaderVariant.Base);

	/// <summary>
	/// Changing HintContent runs OnHintContentChanged, which is the only code here that writes
	/// ShowHint, since its setter is private.
	/// </summary>
	public static readonly BindableProperty HintContentProperty =
		BindableProperty.Create(nameof(HintContent), typeof(View), typeof(SettingsPageLayout), default, propertyChanged: OnHintContentChanged);

	public static readonly BindableProperty ShowHintProperty =
		BindableProperty.Create(nameof(ShowHint), typeof(bool), typeof(SettingsPageLayout), false);

	public static readonly BindableProperty IsHintOpenProperty =
		BindableProperty.Create(nameof(IsHintOpen), typeof(bool), typeof(SettingsPageLayout), false);

	/// <summary>
	/// By default only a 4-unit gap is left above the content.
	/// </summary>
	public static readonly BindableProperty ContentPaddingProperty =
		BindableProperty.Create(nameof(ContentPadding), typeof(Thickness), typeof(SettingsPageLayout), new Thickness(0, 4, 0, 0));

	public static readonly BindableProperty TitleProperty =
		BindableProperty.Create(nameof(Title), typeof(string), typeof(SettingsPageLayout), string.Empty);

	public SettingsPageLayout()
	{
		InitializeComponent();
		// This runs on Loaded because a view has no Parent while it is being constructed, so the
		// walk would find no page.
		Loaded += (_, _) => HideNativeNavigationChrome();
	}

	public System.Collections.IEnumerable Breadcrumbs
	{
		get => (System.Collections.IEnumerable)GetValue(BreadcrumbsProperty);
		set => SetValue(BreadcrumbsProperty, value);
	}

	public SettingsHeaderVariant Variant
	{
		get => (SettingsHeaderVariant)GetValue(VariantProperty);
		set => SetValue(VariantProperty, value);
	}

	public View HintContent
	{
		get => (View)GetValue(HintContentProperty);
		set => SetValue(HintContentProperty, value);
	}

	public bool ShowHint
	{
		get => (bool)GetValue(ShowHintProperty);
		private set => SetValue(ShowHintProperty, value);
	}

	public bool IsHintOpen
	{
		get => (bool)GetValue(IsHintOpenProperty);
		set => SetValue(IsHintOpenProperty, value);
	}

	/// <summary>
	/// Each read returns a new RelayCommand; nothing here sets IsHintOpen back to false.
	/// </summary>
	public ICommand OpenHintCommand => new RelayCommand(() => IsHintOpen = true);

	public Thickness ContentPadding
	{
		get => (Thickness)GetValue(ContentPaddingProperty);
		set => SetValue(ContentPaddingProperty, value);
	}

	public string Title
	{
		get => (string)GetValue(TitleProperty);
		set => SetValue(TitleProperty, value);
	}

	private static void OnHintContentChanged(BindableObject bindable, object? oldValue, object? newValue)
	{
		if (bindable is not SettingsPageLayout layout)
		{
			return;
		}

		// A null HintContent hides the hint, and any non-null view shows it.
		layout.ShowHint = newValue is not null;
	}

	private void HideNativeNavigationChrome()
	{
		// The walk starts at this view and follows Parent upward. Only the nearest Page is
		// changed, and if there is none, nothing happens.
		for (Element? element = this; element is not null; element = element.Parent)
		{
			if (element is Page page)
			{
				// Both flags are set so the bar is hidden whether the page is hosted in a
				// NavigationPage or in Shell.
				NavigationPage.SetHasNavigationBar(page, false);
				Shell.SetNavBarIsVisible(page, false);
				break;
			}
		}
	}
}
