/*
 * Keeps the app-wide culture in one shared instance that XAML binds to through the string indexer
 * and the direction-dependent properties. The culture starts from the name saved in Preferences
 * and changes through Init, which saves the new name and applies it. Each change notifies every
 * property and the indexer, and only Init also raises Changed for code subscribers.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Storage;
namespace Valtetec.Kiosk.Common.MAUI.Localization;

/// <summary>
/// Carries the new culture to Changed subscribers, with its direction worked out once when the
/// event is raised.
/// </summary>
public sealed class LocalizationChangedEventArgs(CultureInfo culture) : EventArgs
{
    public CultureInfo Culture { get; } = culture;
    public bool IsRtl { get; } = culture.TextInfo.IsRightToLeft;
    public Microsoft.Maui.FlowDirection FlowDirection { get; } = culture.TextInfo.IsRightToLeft ? Microsoft.Maui.FlowDirection.RightToLeft : Microsoft.Maui.FlowDirection.LeftToRight;
}

public class Localization : INotifyPropertyChanged
{
    public static readonly Localization Instance = new();
    public event PropertyChangedEventHandler? PropertyChanged;
    public event EventHandler<LocalizationChangedEventArgs>? Changed;

    /// <summary>
    /// Stays null until RegisterResourceFactory is called, and until then every lookup falls back
    /// to the key itself.
    /// </summary>
    private ResourceFactory? _getString;

    /// <summary>
    /// Current culture used across the app.
    /// </summary>
    public CultureInfo CultureInfo { get; private set; } = new("fa-IR");

    // Convenience properties -----------------------------------------------

    /// <summary>True when the active culture is RTL.</summary>
    public bool IsRtl => CultureInfo.TextInfo.IsRightToLeft;

    /// <summary>Matches the current culture direction (FlowDirection.RightToLeft / LeftToRight).</summary>
    public Microsoft.Maui.FlowDirection FlowDirection => IsRtl ? Microsoft.Maui.FlowDirection.RightToLeft : Microsoft.Maui.FlowDirection.LeftToRight;

    /// <summary>Arrow rotation for back buttons: 180 for RTL, 0 for LTR.</summary>
    public double BackArrowRotation => IsRtl ? 180 : 0;

    /// <summary>Arrow rotation for breadcrumb separators: 0 for RTL, 180 for LTR.</summary>
    public double BreadcrumbArrowRotation => IsRtl ? 0 : 180;

    /// <summary>Font family for numbers based on direction.</summary>
    public string NumberFontFamily => IsRtl ? "IRANSansXFA700" : "IRANSansX700";

    // Indexer for XAML [key] binding ---------------------------------------

    /// <summary>Lookup localized string by key.</summary>
    public string this[string key] => GetString(key);

    private const string PrefKey = "donation.language";
    private Localization()
    {
        var savedLanguage = Preferences.Get(PrefKey, "fa-IR");
        // An unknown saved name makes the CultureInfo constructor throw while the shared instance
        // is being created.
        var culture = new CultureInfo(savedLanguage ?? "fa-IR");
        ApplyCulture(culture, raiseEvent: false);
    }

    private string GetString(string key)
    {
        var value = _getString?.Invoke(key, CultureInfo);
        // A null or empty result shows the key instead, so a missing entry for key Title renders
        // the text Title.
        return string.IsNullOrEmpty(value) ? key : value;
    }

    public void Init(string lang)
    {
        if (string.IsNullOrWhiteSpace(lang))
            throw new ArgumentNullException(nameof(lang));

        // GetCultureInfo runs before Preferences.Set, so a name it rejects throws without being
        // saved.
        var culture = CultureInfo.GetCultureInfo(lang);
        Preferences.Set(PrefKey, lang);
        ApplyCulture(culture, raiseEvent: true);
    }

    private void ApplyCulture(CultureInfo culture, bool raiseEvent)
    {
        CultureInfo = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;

        // A null name refreshes all plain property bindings, and Item[] is raised separately so
        // indexer bindings such as [Key] re-read their strings.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));

        if (raiseEvent)
            Changed?.Invoke(this, new LocalizationChangedEventArgs(culture));
    }

    public void RegisterResourceFactory(ResourceFactory getString)
    {
        _getString = getString;
    }
}
