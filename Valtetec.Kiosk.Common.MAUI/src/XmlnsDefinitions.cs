// The XAML namespaces that 006, 009 and 012 use for this library's controls, converters and localization.
[assembly: XmlnsDefinition("http://valtetec.com/schemas/local", "Valtetec.Kiosk.Common.MAUI.Controls")]
[assembly: XmlnsDefinition("http://valtetec.com/schemas/local", "Valtetec.Kiosk.Common.MAUI.Converters")]
[assembly: XmlnsDefinition("http://valtetec.com/schemas/local", "Valtetec.Kiosk.Common.MAUI.Localization")]
[assembly: XmlnsDefinition("http://valtetec.com/schemas/controls", "Valtetec.Kiosk.Common.MAUI.Controls")]
