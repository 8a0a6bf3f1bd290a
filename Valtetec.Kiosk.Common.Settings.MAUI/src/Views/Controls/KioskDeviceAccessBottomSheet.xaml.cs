/*
 * A reusable content view is driven entirely by bindable properties: label texts with Persian
 * defaults, device-information values that start as "-", a QR image, a request code, and a
 * password entry paired with a settings command. Each static BindableProperty registers a value
 * slot on the view, and each CLR property below is a thin GetValue/SetValue wrapper over one of
 * them, so XAML bindings and code read and write the same stored value. The constructor only loads
 * the paired XAML, and no code here reacts to property changes. Any handling of the entered
 * password therefore happens in whatever command the host binds.
 */
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Controls;

public partial class KioskDeviceAccessBottomSheet : ContentView {
    /// <summary>
    /// Label texts like this one are registered with a fixed Persian default, so the sheet shows
    /// sensible captions even when the host binds nothing; a host can override any of them to
    /// localize the view.
    /// </summary>
    public static readonly BindableProperty TitleProperty =
        BindableProperty.Create(nameof(Title), typeof(string), typeof(KioskDeviceAccessBottomSheet), defaultValue: "درباره دستگاه");

    public static readonly BindableProperty ApplicationVersionLabelProperty =
        BindableProperty.Create(nameof(ApplicationVersionLabel), typeof(string), typeof(KioskDeviceAccessBottomSheet), defaultValue: "نسخه اپلیکیشن:");

    public static readonly BindableProperty AndroidVersionLabelProperty =
        BindableProperty.Create(nameof(AndroidVersionLabel), typeof(string), typeof(KioskDeviceAccessBottomSheet), defaultValue: "نسخه اندروید:");

    public static readonly BindableProperty IpAddressLabelProperty =
        BindableProperty.Create(nameof(IpAddressLabel), typeof(string), typeof(KioskDeviceAccessBottomSheet), defaultValue: "آی\u200Cپی دستگاه:");

    /// <summary>
    /// Value properties such as this one default to "-" rather than empty, so an unbound or
    /// not-yet-loaded field still renders a visible dash instead of collapsing to nothing.
    /// </summary>
    public static readonly BindableProperty ApplicationVersionProperty =
        BindableProperty.Create(nameof(ApplicationVersion), typeof(string), typeof(KioskDeviceAccessBottomSheet), defaultValue: "-");

    public static readonly BindableProperty AndroidVersionProperty =
        BindableProperty.Create(nameof(AndroidVersion), typeof(string), typeof(KioskDeviceAccessBottomSheet), defaultValue: "-");

    public static readonly BindableProperty IpAddressProperty =
        BindableProperty.Create(nameof(IpAddress), typeof(string), typeof(KioskDeviceAccessBottomSheet), defaultValue: "-");

    public static readonly BindableProperty PasswordLabelProperty =
        BindableProperty.Create(nameof(PasswordLabel), typeof(string), typeof(KioskDeviceAccessBottomSheet), defaultValue: "رمز عبور پویا");

    public static readonly BindableProperty PasswordPlaceholderProperty =
        BindableProperty.Create(nameof(PasswordPlaceholder), typeof(string), typeof(KioskDeviceAccessBottomSheet), defaultValue: "اینجا وارد کنید");

    /// <summary>
    /// This is the only property registered as TwoWay by default, so text typed into a bound entry
    /// flows back to the host's source property without the host having to specify Mode=TwoWay. Its
    /// default is an empty string rather than "-", which keeps the entry field blank at first.
    /// </summary>
    public static readonly BindableProperty PasswordProperty =
        BindableProperty.Create(nameof(Password), typeof(string), typeof(KioskDeviceAccessBottomSheet), defaultValue: string.Empty, defaultBindingMode: BindingMode.TwoWay);

    public static readonly BindableProperty EnterSettingsTextProperty =
        BindableProperty.Create(nameof(EnterSettingsText), typeof(string), typeof(KioskDeviceAccessBottomSheet), defaultValue: "ورود به تنظیمات");

    /// <summary>
    /// No default is given, so the command is null until a host binds one; the button then has
    /// nothing to execute.
    /// </summary>
    public static readonly BindableProperty EnterSettingsCommandProperty =
        BindableProperty.Create(nameof(EnterSettingsCommand), typeof(System.Windows.Input.ICommand), typeof(KioskDeviceAccessBottomSheet));

    /// <summary>
    /// The parameter is typed as object and is passed unchanged to the command; it is null unless
    /// set.
    /// </summary>
    public static readonly BindableProperty EnterSettingsCommandParameterProperty =
        BindableProperty.Create(nameof(EnterSettingsCommandParameter), typeof(object), typeof(KioskDeviceAccessBottomSheet));

    /// <summary>
    /// This has no default image, so the QR area has no image until a source is supplied.
    /// </summary>
    public static readonly BindableProperty QrCodeSourceProperty =
        BindableProperty.Create(nameof(QrCodeSource), typeof(ImageSource), typeof(KioskDeviceAccessBottomSheet));

    public static readonly BindableProperty RequestCodeLabelProperty =
        BindableProperty.Create(nameof(RequestCodeLabel), typeof(string), typeof(KioskDeviceAccessBottomSheet), defaultValue: "شناسه دریافت رمز");

    /// <summary>
    /// The request code starts as "-" like the other device values and is shown next to
    /// RequestCodeLabel.
    /// </summary>
    public static readonly BindableProperty RequestCodeProperty =
        BindableProperty.Create(nameof(RequestCode), typeof(string), typeof(KioskDeviceAccessBottomSheet), defaultValue: "-");

    public static readonly BindableProperty DeviceIdLabelProperty =
        BindableProperty.Create(nameof(DeviceIdLabel), typeof(string), typeof(KioskDeviceAccessBottomSheet), defaultValue: "شناسه دستگاه:");

    public static readonly BindableProperty DeviceIdProperty =
        BindableProperty.Create(nameof(DeviceId), typeof(string), typeof(KioskDeviceAccessBottomSheet), defaultValue: "-");

    /// <summary>
    /// InitializeComponent builds the visual tree from the companion XAML. It must run before any
    /// child element defined there is touched.
    /// </summary>
    public KioskDeviceAccessBottomSheet() {
        InitializeComponent();
    }

    public string Title {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string ApplicationVersionLabel {
        get => (string)GetValue(ApplicationVersionLabelProperty);
        set => SetValue(ApplicationVersionLabelProperty, value);
    }

    public string AndroidVersionLabel {
        get => (string)GetValue(AndroidVersionLabelProperty);
        set => SetValue(AndroidVersionLabelProperty, value);
    }

    public string IpAddressLabel {
        get => (string)GetValue(IpAddressLabelProperty);
        set => SetValue(IpAddressLabelProperty, value);
    }

    public string ApplicationVersion {
        get => (string)GetValue(ApplicationVersionProperty);
        set => SetValue(ApplicationVersionProperty, value);
    }

    public string AndroidVersion {
        get => (string)GetValue(AndroidVersionProperty);
        set => SetValue(AndroidVersionProperty, value);
    }

    public string IpAddress {
        get => (string)GetValue(IpAddressProperty);
        set => SetValue(IpAddressProperty, value);
    }

    public string PasswordLabel {
        get => (string)GetValue(PasswordLabelProperty);
        set => SetValue(PasswordLabelProperty, value);
    }

    public string PasswordPlaceholder {
        get => (string)GetValue(PasswordPlaceholderProperty);
        set => SetValue(PasswordPlaceholderProperty, value);
    }

    /// <summary>
    /// Reads return whatever was last set, either by the entry through the two-way binding or by
    /// the host.
    /// </summary>
    public string Password {
        get => (string)GetValue(PasswordProperty);
        set => SetValue(PasswordProperty, value);
    }

    public string EnterSettingsText {
        get => (string)GetValue(EnterSettingsTextProperty);
        set => SetValue(EnterSettingsTextProperty, value);
    }

    /// <summary>
    /// The fully qualified ICommand type is used because the file imports no System.Windows.Input
    /// namespace.
    /// </summary>
    public System.Windows.Input.ICommand EnterSettingsCommand {
        get => (System.Windows.Input.ICommand)GetValue(EnterSettingsCommandProperty);
        set => SetValue(EnterSettingsCommandProperty, value);
    }

    public object EnterSettingsCommandParameter {
        get => GetValue(EnterSettingsCommandParameterProperty);
        set => SetValue(EnterSettingsCommandParameterProperty, value);
    }

    public ImageSource QrCodeSource {
        get => (ImageSource)GetValue(QrCodeSourceProperty);
        set => SetValue(QrCodeSourceProperty, value);
    }

    public string RequestCodeLabel {
        get => (string)GetValue(RequestCodeLabelProperty);
        set => SetValue(RequestCodeLabelProperty, value);
    }

    public string RequestCode {
        get => (string)GetValue(RequestCodeProperty);
        set => SetValue(RequestCodeProperty, value);
    }

    public string DeviceIdLabel {
        get => (string)GetValue(DeviceIdLabelProperty);
        set => SetValue(DeviceIdLabelProperty, value);
    }

    /// <summary>
    /// A null assigned here is stored as is, so the getter can return null instead of the "-"
    /// default.
    /// </summary>
    public string DeviceId {
        get => (string)GetValue(DeviceIdProperty);
        set => SetValue(DeviceIdProperty, value);
    }
}
