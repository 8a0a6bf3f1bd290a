/*
 * Delegate returning the localized string for a resource key and culture.
 */
using System.Globalization;

namespace Valtetec.Kiosk.Common.MAUI.Localization;

public delegate string ResourceFactory(string key, CultureInfo cultureInfo);
