/*
 * A settings page header control takes a title, a layout variant and an optional help command with
 * its parameter and visibility flag through bindable properties. The constructor looks up a
 * navigation service and settings options once from the running application's services. The back
 * and exit commands use those services and do nothing when a lookup found nothing. Changing
 * Variant raises change notifications for the two derived visibility flags so that bound views
 * update.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Valtetec.Kiosk.Common.MAUI.Navigation;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Controls;

public partial class SettingsHeader : ContentView {
	public static readonly BindableProperty TitleProperty =
		BindableProperty.Create(nameof(Title), typeof(string), typeof(SettingsHeader), string.Empty,
			BindingMode.OneWay);

	public static readonly BindableProperty VariantProperty =
		BindableProperty.Create(nameof(Variant), typeof(SettingsHeaderVariant), typeof(SettingsHeader),
			SettingsHeaderVariant.Base, BindingMode.OneWay,
			propertyChanged: (bindable, _, _) => {
				// ShowVariantBase and ShowVariantSub are plain computed properties, not bindable
				// ones, so without these explicit notifications any bindings to them would keep
				// stale values after Variant changes.
				SettingsHeader header = (SettingsHeader)bindable;
				header.OnPropertyChanged(nameof(ShowVariantBase));
				header.OnPropertyChanged(nameof(ShowVariantSub));
			});

	public static readonly BindableProperty HelpCommandProperty =
		BindableProperty.Create(nameof(HelpCommand), typeof(ICommand), typeof(SettingsHeader),
			null, BindingMode.OneWay);

	public static readonly BindableProperty HelpCommandParameterProperty =
		BindableProperty.Create(nameof(HelpCommandParameter), typeof(object), typeof(SettingsHeader),
			null, BindingMode.OneWay);

	public static readonly BindableProperty ShowHelpProperty =
		BindableProperty.Create(nameof(ShowHelp), typeof(bool), typeof(SettingsHeader), false,
			BindingMode.OneWay);

	private readonly INavigationService? _navigationService;

	private readonly SettingsOptions? _options;

	public SettingsHeader() {
		InitializeComponent();

		// If there is no current application, handler or MauiContext at construction time, both
		// fields stay null for the control's lifetime.
		IServiceProvider? services = Microsoft.Maui.Controls.Application.Current?.Handler?.MauiContext?.Services;
		_navigationService = services?.GetService<INavigationService>();
		_options = services?.GetService<SettingsOptions>();
	}

	public string Title {
		get => (string)GetValue(TitleProperty);
		set => SetValue(TitleProperty, value);
	}

	public SettingsHeaderVariant Variant {
		get => (SettingsHeaderVariant)GetValue(VariantProperty);
		set => SetValue(VariantProperty, value);
	}

	public bool ShowVariantBase => Variant == SettingsHeaderVariant.Base;

	public bool ShowVariantSub => Variant == SettingsHeaderVariant.Sub;

	public ICommand? HelpCommand {
		get => (ICommand?)GetValue(HelpCommandProperty);
		set => SetValue(HelpCommandProperty, value);
	}

	public object? HelpCommandParameter {
		get => GetValue(HelpCommandParameterProperty);
		set => SetValue(HelpCommandParameterProperty, value);
	}

	public bool ShowHelp {
		get => (bool)GetValue(ShowHelpProperty);
		set => SetValue(ShowHelpProperty, value);
	}

	/// <summary>
	/// Each read of this property builds a new command; it awaits BackAsync only when navigation
	/// was resolved.
	/// </summary>
	public ICommand? BackCommand => new AsyncRelayCommand(async () => {
		if (_navigationService != null) {
			await _navigationService.BackAsync();
		}
	});

	public ICommand? ExitCommand => new AsyncRelayCommand(async () => {
		// Exit needs both the SettingsExited callback and the navigation service, which is passed
		// to it; if either is missing, the command returns silently.
		if (_options?.SettingsExited == null || _navigationService == null) return;
		await _options.SettingsExited(_navigationService);
	});
}
