/*
 * Settings for one toast. The defaults are Info state, an info icon, four seconds, grey text and a
 * white background. A null Color means ToastHost picks the colour from State.
 */
namespace Valtetec.Kiosk.Common.MAUI.Controls;

public sealed class ToastOptions
{
    public string Message { get; set; } = string.Empty;
    public ToastState State { get; set; } = ToastState.Info;
    public string Icon { get; set; } = "info_rounded.png";
    public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(4);
    public Color? Color { get; set; }
    public Color TextColor { get; set; } = Microsoft.Maui.Graphics.Color.FromArgb("#585858");
    public Color BackgroundColor { get; set; } = Colors.White;
}
