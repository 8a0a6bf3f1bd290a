/*
 * Builds the printer configuration from app settings, reading from "App:Printer:Windows" when that
 * section exists and from "App:Printer" otherwise. Most keys go through a small reader that
 * returns a default when the key is missing. Provider type and connection type throw on text they
 * cannot parse. Paper width and auto-cut fall back to their defaults on unparseable text instead
 * of throwing.
 */
using Microsoft.Extensions.Configuration;
using Valtetec.Kiosk.Common.Contracts.Print.Enums;
using Valtetec.Kiosk.Common.Contracts.Print.Models;

namespace Payment.Services.Printing;

public sealed class AppSettingsPaymentPrinterConfigurationProvider : IPaymentPrinterConfigurationProvider
{
    private readonly IConfiguration _configuration;

    public AppSettingsPaymentPrinterConfigurationProvider(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public PrinterConfigurations GetConfiguration()
    {
        var section = GetPlatformSection();

        // The printer name default applies only when the key is absent. An empty string in
        // settings is kept as it is.
        return new PrinterConfigurations
        {
            ProviderType = ReadProviderType(
                section["ProviderType"],
                PrinterProviderType.MJ8330),
            ConnectionType = ReadEnum(
                section["ConnectionType"],
                PrinterConnectionType.Usb),
            PrinterName = section["PrinterName"] ?? "POS-80-Series",
            PaperWidth = ReadInt(
                section["PaperWidth"],
                GetDefaultPaperWidth()),
            HasAutoCut = ReadBool(
                section["HasAutoCut"],
                true)
        };
    }

    /// <summary>
    /// The choice is all or nothing: once the Windows section exists, keys missing from it take the
    /// code defaults below, not the values under App:Printer.
    /// </summary>
    private IConfigurationSection GetPlatformSection()
    {
        var windowsSection = _configuration.GetSection("App:Printer:Windows");

        return windowsSection.Exists()
            ? windowsSection
            : _configuration.GetSection("App:Printer");
    }

    private static int GetDefaultPaperWidth()
    {
        return 576;
    }

    /// <summary>
    /// "MJ" in any letter case is a short form for MJ8330. Any other text must parse as a
    /// PrinterProviderType. Enum.TryParse also accepts numeric text such as "2", even when no
    /// member has that value.
    /// </summary>
    private static PrinterProviderType ReadProviderType(
        string? value,
        PrinterProviderType fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        if (string.Equals(value, "MJ", StringComparison.OrdinalIgnoreCase))
        {
            return PrinterProviderType.MJ8330;
        }

        if (!Enum.TryParse<PrinterProviderType>(value, ignoreCase: true, out var result))
        {
            throw new InvalidOperationException(
                $"Invalid printer provider value '{value}'.");
        }

        return result;
    }

    /// <summary>
    /// Blank text returns the fallback. Text that is not a name or number of TEnum stops the whole
    /// configuration read with an exception.
    /// </summary>
    private static TEnum ReadEnum<TEnum>(
        string? value,
        TEnum fallback)
        where TEnum : struct, Enum
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        if (!Enum.TryParse<TEnum>(value, ignoreCase: true, out var result))
        {
            throw new InvalidOperationException(
                $"Invalid printer setting value '{value}'.");
        }

        return result;
    }

    /// <summary>
    /// int.TryParse uses the current culture, and text such as "576px" returns the fallback without
    /// any error.
    /// </summary>
    private static int ReadInt(string? value, int fallback)
    {
        return int.TryParse(value, out var result) ? result : fallback;
    }

    /// <summary>
    /// bool.TryParse accepts only "true" or "false" in any case, so "1" or "yes" quietly returns
    /// the fallback.
    /// </summary>
    private static bool ReadBool(string? value, bool fallback)
    {
        return bool.TryParse(value, out var result) ? result : fallback;
    }
}
