/*
 * Immutable log entry with a code, time, severity and optional text.
 */
using Microsoft.Extensions.Logging;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

public record LogItem(string Code, DateTime DateTime, LogLevel Level, string? Description = null, string? Details = null);
