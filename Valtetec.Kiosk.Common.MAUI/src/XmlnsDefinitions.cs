// The XAML namespaces that Valtetec.Kiosk.Common.Settings.MAUI, Valtetec.Kiosk.Common.Payment.MAUI and Payment use for this library's controls, converters and localization.
[assembly: XmlnsDefinition("http://valtetec.com/schemas/local", "Valtetec.Kiosk.Common.MAUI.Controls")]
[assembly: XmlnsDefinition("http://valtetec.com/schemas/local", "Valtetec.Kiosk.Common.MAUI.Converters")]
[assembly: XmlnsDefinition("http://valtetec.com/schemas/local", "Valtetec.Kiosk.Common.MAUI.Localization")]
[assembly: XmlnsDefinition("http://valtetec.com/schemas/controls", "Valtetec.Kiosk.Common.MAUI.Controls")]
