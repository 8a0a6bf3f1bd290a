namespace Valtetec.Kiosk.Common.Contracts.Enums;

/// <summary>
/// Language types supported by the entire application
/// </summary>
public enum LanguageType
{
    /// <summary>
    /// FA is 0 and is the default value.
    /// </summary>
    FA, EN
}
