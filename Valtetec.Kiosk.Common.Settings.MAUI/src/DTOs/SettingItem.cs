/*
 * A settings entry pairing an icon name and title with an optional command that runs when the
 * entry is used.
 */
using System.Windows.Input;

namespace Valtetec.Kiosk.Common.Settings.MAUI.DTOs;

public record SettingItem(
    string Icon,
    string Title,
    ICommand? Command = default);
