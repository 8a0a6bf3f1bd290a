/*
 * Turns an enum Type bound from XAML into a list of combo-box items, one per enum value, each
 * labelled with a localized string. Convert resolves the type and picks a key mode from the
 * binding parameter or the TranslationKeyMode property. For every value it builds a raw key from a
 * Description attribute or the member name, may prefix it with the enum's name, and looks it up in
 * the shared Localization instance. ConvertBack unwraps a selected item back to its enum value.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Microsoft.Maui.Controls;
using static Valtetec.Kiosk.Common.MAUI.Controls.ComboBox;
using Valtetec.Kiosk.Common.MAUI.Localization;

namespace Valtetec.Kiosk.Common.MAUI.Converters
{
    public sealed class EnumToListConverter : IValueConverter
    {
        /// <summary>
        /// Joins the enum type name and raw key in EnumNameAndKey mode; with this default, enum
        /// OrderState and member Paid give the key OrderState_Paid.
        /// </summary>
        public string Separator { get; set; } = "_";
        public EnumTranslationKeyMode TranslationKeyMode { get; set; }

        /// <summary>
        /// The value must be the enum's Type itself, not an enum instance; anything else yields
        /// null instead of a list.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Type enumType = ResolveEnumType(value);
            if (enumType is null)
                return null;

            EnumTranslationKeyMode keyMode = ResolveTranslationKeyMode(parameter);
            return GetEnumValues(enumType)
                .Select(enumValue => CreateComboItem(enumType, enumValue, keyMode))
                .ToList();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Values that are not a ComboItem<object>, including null, pass through unchanged.
            if (value is not ComboItem<object> item)
                return value;
            return item.ID;
        }

        private ComboItem<object> CreateComboItem(Type enumType, object enumValue, EnumTranslationKeyMode keyMode)
        {
            var rawKey = GetEnumDisplayKey(enumType, enumValue);
            var translationKey = BuildTranslationKey(enumType, rawKey, keyMode);
            var displayValue = TranslateOrFallback(translationKey, rawKey);

            return new ComboItem<object>(enumValue, displayValue);
        }

        private static Type ResolveEnumType(object value)
        {
            if (value is not Type enumType || !enumType.IsEnum)
                return null;
            return enumType;
        }

        private static IEnumerable<object> GetEnumValues(Type enumType)
        {
            return Enum.GetValues(enumType).Cast<object>();
        }

        /// <summary>
        /// A parameter of the mode enum type wins, then a string parsed ignoring case, such as
        /// "enumnameandkey"; otherwise the property value is used.
        /// </summary>
        private EnumTranslationKeyMode ResolveTranslationKeyMode(object parameter)
        {
            if (parameter is EnumTranslationKeyMode mode)
                return mode;
            if (parameter is string parameterText && Enum.TryParse(parameterText, true, out EnumTranslationKeyMode parsedMode))
                return parsedMode;
            return TranslationKeyMode;
        }

        private string BuildTranslationKey(Type enumType, string rawKey, EnumTranslationKeyMode mode)
        {
            return mode switch
            {
                EnumTranslationKeyMode.KeyOnly => rawKey,
                EnumTranslationKeyMode.EnumNameAndKey => enumType.Name + Separator + rawKey,
                _ => rawKey
            };
        }

        private static string GetEnumDisplayKey(Type enumType, object enumValue)
        {
            var enumName = Enum.GetName(enumType, enumValue);
            if (string.IsNullOrWhiteSpace(enumName))
                return enumValue.ToString() ?? "-";

            var field = enumType.GetField(enumName);
            // A non-blank Description attribute replaces the member name as the raw key, so
            // [Description("paid-label")] Paid yields paid-label.
            var description = field?.GetCustomAttribute<DescriptionAttribute>()?.Description;
            if (!string.IsNullOrWhiteSpace(description))
                return description;

            return enumName;
        }

        private static string TranslateOrFallback(string translationKey, string fallback)
        {
            // Tries the full key, then the raw key, and shows the raw key itself when both lookups
            // return null.
            return Localization.Localization.Instance[translationKey] ?? Localization.Localization.Instance[fallback] ?? fallback;
        }
    }
}
