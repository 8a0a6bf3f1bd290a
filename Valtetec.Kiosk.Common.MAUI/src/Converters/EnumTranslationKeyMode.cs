/*
 * Two ways to form an enum value's translation key.
 */
namespace Valtetec.Kiosk.Common.MAUI.Converters;
public enum EnumTranslationKeyMode
{
    KeyOnly,
    EnumNameAndKey
}
