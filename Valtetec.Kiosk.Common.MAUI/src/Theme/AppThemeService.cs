/*
 * Takes the template color from the manager settings and writes it, with translucent variants,
 * into the application resource dictionary as the primary theme color. InitializeAsync fetches the
 * setting through the mediator and passes it to ApplyPrimaryColor, which can also be called
 * directly with any hex string. Missing or invalid input falls back to DefaultPrimary, so some
 * color is always written while an application exists.
 */
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

using CommunityToolkit.Mvvm.Messaging;

using MediatR;

using Valtetec.Kiosk.Application.Settings.GetManagerSettingsQuery;

namespace Valtetec.Kiosk.Common.MAUI.Theme;

public sealed class AppThemeService
{
    private readonly IMediator mediator;

    private static readonly Color DefaultPrimary = Color.FromArgb("#2D9179");

    public AppThemeService(IMediator mediator)
    {
        this.mediator = mediator;
    }

    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        var res = await mediator.Send(new GetManagerSettingsQuery(), cancellationToken);
        ApplyPrimaryColor(res.TemplateColor);
    }

    public static void ApplyPrimaryColor(string? hex)
    {
        var primary = ParseColorOrDefault(hex, DefaultPrimary);

        // The updates are posted to the main thread, so this method returns before they are
        // applied. If there is no current application, the posted work does nothing.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            var resources = Microsoft.Maui.Controls.Application.Current?.Resources;
            if (resources is null)
                return;

            // Solid brush + color
            Set(resources, "AppPrimary", primary);
            Set(resources, "AppPrimaryBrush", new SolidColorBrush(primary));

            // Alpha colors (non-brush + brush variants)
            Set(resources, "AppPrimaryAlpha05", WithAlpha(primary, 0.05f));
            Set(resources, "AppPrimaryAlpha10", WithAlpha(primary, 0.10f));
            Set(resources, "AppPrimaryAlpha15", WithAlpha(primary, 0.15f));
            Set(resources, "AppPrimaryAlpha20", WithAlpha(primary, 0.20f));
            Set(resources, "AppPrimaryAlpha30", WithAlpha(primary, 0.30f));
            Set(resources, "AppPrimaryAlpha50", WithAlpha(primary, 0.50f));

            Set(resources, "AppPrimaryAlpha05Brush", new SolidColorBrush(WithAlpha(primary, 0.05f)));
            Set(resources, "AppPrimaryAlpha10Brush", new SolidColorBrush(WithAlpha(primary, 0.10f)));
            Set(resources, "AppPrimaryAlpha15Brush", new SolidColorBrush(WithAlpha(primary, 0.15f)));
            Set(resources, "AppPrimaryAlpha20Brush", new SolidColorBrush(WithAlpha(primary, 0.20f)));
            Set(resources, "AppPrimaryAlpha30Brush", new SolidColorBrush(WithAlpha(primary, 0.30f)));
            Set(resources, "AppPrimaryAlpha50Brush", new SolidColorBrush(WithAlpha(primary, 0.50f)));
        });
    }

    private static void Set(ResourceDictionary resources, string key, object value)
    {
        resources[key] = value;
    }

    private static Color ParseColorOrDefault(string? hex, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return fallback;

        // Surrounding whitespace and a leading '#' are removed first, so ' #RRGGBB ' and 'RRGGBB'
        // are treated alike. Only 6 or 8 remaining digits are parsed, and any other length, or any
        // exception while parsing, gives the fallback.
        hex = hex.Trim().TrimStart('#');
        if (hex.Length is not (6 or 8))
            return fallback;

        try
        {
            return Color.FromArgb("#" + hex);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Keeps the RGB channels and replaces the alpha, e.g. 0.20f gives the primary color at 20%
    /// opacity whatever alpha the source color had.
    /// </summary>
    private static Color WithAlpha(Color color, float alpha)
        => new Color(color.Red, color.Green, color.Blue, alpha);

}
