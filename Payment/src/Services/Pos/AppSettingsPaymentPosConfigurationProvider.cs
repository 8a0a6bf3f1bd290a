/*
 * Builds a POSConfigurations object from the App:Pos configuration section, with a default for
 * each setting that is missing. Enum settings are strict: text that is not blank and does not
 * parse throws. Numeric and boolean settings are lenient and fall back silently on unreadable
 * text. Settings not read here keep whatever defaults POSConfigurations itself gives them.
 */
using Microsoft.Extensions.Configuration;
using Valtetec.Kiosk.Common.Contracts.Payment;
using Valtetec.Kiosk.Common.Contracts.Payment.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Payment.Models;

namespace Payment.Services.Pos;

public sealed class AppSettingsPaymentPosConfigurationProvider : IPaymentPosConfigurationProvider
{
    private readonly IConfiguration _configuration;

    public AppSettingsPaymentPosConfigurationProvider(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public POSConfigurations GetConfiguration()
    {
        var section = _configuration.GetSection("App:Pos");
        var providerType = ReadEnum(
            section["ProviderType"],
            POSProviderTypes.None);

        // The connect, read and write timeouts stay null when absent or unparsable, unlike Port,
        // which falls back to 1197.
        return new POSConfigurations
        {
            POSProviderType = providerType,
            IP = section["IP"] ?? "192.168.0.160",
            Port = ReadInt(section["Port"], 1197),
            IsCancellableByKiosk = ReadBool(section["IsCancellableByKiosk"], true),
            HasSwipeGracePeriod = ReadBool(section["HasSwipeGracePeriod"], false),
            ShouldVerifyPayment = ReadBool(section["ShouldVerifyPayment"], false),
            SupportsMultiAccount = ReadBool(section["SupportsMultiAccount"], false),
            POSPurchaseMode = ReadEnum(
            section["PurchaseMode"],
            POSPurchaseModes.DefaultPOSPurchase),
            CaptureMode = ReadEnum(
            section["CaptureMode"],
            PaymentCaptureMode.OneStepImmediateCapture),
            IdentifierMode = ReadEnum(
            section["IdentifierMode"],
            PaymentIdentifierMode.None),
            AccountRoutingMode = ReadEnum(
            section["AccountRoutingMode"],
            AccountRoutingMode.SingleAccount),
            ConnectTimeoutSeconds = ReadNullableInt(section["ConnectTimeoutSeconds"]),
            ReadTimeoutSeconds = ReadNullableInt(section["ReadTimeoutSeconds"]),
            WriteTimeoutSeconds = ReadNullableInt(section["WriteTimeoutSeconds"]),
        };
    }

    private static TEnum ReadEnum<TEnum>(string? value, TEnum fallback) where TEnum : struct, Enum
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;

        // Enum.TryParse also accepts numeric text, so a number is taken as the enum value even if
        // no member has it. Example: an unknown name in CaptureMode throws, naming the text and
        // PaymentCaptureMode.
        if (!Enum.TryParse(value, ignoreCase: true, out TEnum parsed))
            throw new InvalidOperationException($"Invalid POS setting value '{value}' for {typeof(TEnum).Name}.");

        return parsed;
    }

    /// <summary>
    /// A malformed Port such as "abc" quietly becomes the fallback rather than raising an error.
    /// </summary>
    private static int ReadInt(string? value, int fallback)
        => int.TryParse(value, out var parsed) ? parsed : fallback;

    private static int? ReadNullableInt(string? value)
        => int.TryParse(value, out var parsed) ? parsed : null;

    private static bool ReadBool(string? value, bool fallback)
        => bool.TryParse(value, out var parsed) ? parsed : fallback;
}
