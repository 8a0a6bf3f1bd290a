// The pages' "local" XML namespace also names this library's view models and controls and the
// contract enums their pickers list (Valtetec.Kiosk.Common.MAUI maps its own namespaces to it).
[assembly: XmlnsDefinition("http://valtetec.com/schemas/local", "Valtetec.Kiosk.Common.Settings.MAUI.ViewModels")]
[assembly: XmlnsDefinition("http://valtetec.com/schemas/local", "Valtetec.Kiosk.Common.Settings.MAUI.Views.Controls")]
[assembly: XmlnsDefinition("http://valtetec.com/schemas/local", "Valtetec.Kiosk.Common.Contracts.Enums", AssemblyName = "Valtetec.Kiosk.Common.Contracts")]
[assembly: XmlnsDefinition("http://valtetec.com/schemas/local", "Valtetec.Kiosk.Common.Contracts.Payment", AssemblyName = "Valtetec.Kiosk.Common.Contracts")]
[assembly: XmlnsDefinition("http://valtetec.com/schemas/local", "Valtetec.Kiosk.Common.Contracts.Print.Enums", AssemblyName = "Valtetec.Kiosk.Common.Contracts")]
[assembly: XmlnsDefinition("http://valtetec.com/schemas/local", "Valtetec.Kiosk.Common.Contracts.Integrations.Enums", AssemblyName = "Valtetec.Kiosk.Common.Contracts")]
