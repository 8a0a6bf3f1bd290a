using CommunityToolkit.Mvvm.ComponentModel;
using Valtetec.Kiosk.Application.DTOs;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using System.Globalization;

namespace Valtetec.Kiosk.Common.MAUI.Localization;

/// <summary>
/// Base ViewModel for Localization ViewModel.
/// Provides localized Current item resolution based on the current language.
/// Subscribes to <see cref="Localization.Changed"/> and keeps the
/// current language matched item in <c>Current</c>.
/// </summary>
public partial class TranslationViewModel<TValue> : BaseViewModel where TValue : BaseDataTranslation
{
    #region Members
    /// <summary>
    /// This sequence is enumerated again on each language change, so a deferred query runs each
    /// time.
    /// </summary>
    private readonly IEnumerable<TValue> list;
    #endregion

    #region Properties
    [ObservableProperty]
    private TValue? _current;
    #endregion

    #region Builder
    public TranslationViewModel(IEnumerable<TValue> list)
    {
        this.list = list;
        // Current is resolved before subscribing, so it is set even if the language never changes.
        ApplyLocalization();
        Localization.Instance.Changed += OnLocalizationChanged;
    }
    #endregion

    #region LocalizationChanged

    private void OnLocalizationChanged(object? sender, LocalizationChangedEventArgs e)
    {
        ApplyLocalization();
    }

    private void ApplyLocalization()
    {
        // An empty list leaves Current null.
        if (list.ToList().Count == 0)
        {
            Current = default;
            return;
        }

        int lang = ToTemplateLanguage(Localization.Instance.CultureInfo);
        // When no item matches the language number, the first item is used.
        var current = list.FirstOrDefault(x => x.Language == lang);

        // Fallback پایه
        if (current == null)
        {
            current = list.FirstOrDefault();
        }

        Current = current;
    }

    public void Dispose()
    {
        // The shared instance holds this handler until it is removed here, which keeps the view
        // model reachable.
        Localization.Instance.Changed -= OnLocalizationChanged;
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Converts the current CultureInfo to the numeric language index
    /// used by translation arrays (1 = fa, 2 = en, 3 = ar).
    /// Designed in a way that only one place needs to change if a new language is added.
    /// </summary>
    /// <param name="cultureInfo">Current culture information.</param>
    /// <returns>Numeric language index (1-based).</returns>
    public static int ToTemplateLanguage(CultureInfo cultureInfo)
    {
        // Any other language maps to 1, the same as fa. For example, "de-DE" gives 1.
        return cultureInfo.TwoLetterISOLanguageName switch
        {
            "fa" => 1,
            "en" => 2,
            "ar" => 3,
            _ => 1
        };
    }

    #endregion
}
