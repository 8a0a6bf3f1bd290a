/*
 * Builds transport settings for a POS device from a POSConfigurations entity. It picks a provider
 * profile by POSProviderType, takes each optional config value when set and the profile value when
 * it is null, then validates the merged result before returning it. Host and Port always come from
 * the config and have no profile fallback.
 */
using Valtetec.Kiosk.Common.Contracts.Payment.Models;
using Valtetec.Kiosk.Common.Contracts.Payment;

namespace Valtetec.Kiosk.Payment.PcPos.Transport;

/// <summary>
/// Creates strongly typed PcPos connection settings from POS configuration entities.
/// </summary>
public static class PcPosConnectionSettingsFactory
{
    /// <summary>
    /// Creates validated transport settings from the selected POS configuration.
    /// </summary>
    /// <param name="config">POS configuration attached to the payment context.</param>
    /// <returns>Validated transport settings.</returns>
    public static PcPosConnectionSettings Create(POSConfigurations config)
    {
        ArgumentNullException.ThrowIfNull(config);

        var profile = GetProviderProfile(config.POSProviderType);

        // Timeout overrides are whole seconds. Profile timeouts are turned back into seconds by
        // casting TotalSeconds to int, which drops any fraction. For example, Mellat with
        // ReadTimeoutSeconds null gives 90 s, and with 30 it gives 30 s.
        var settings = new PcPosConnectionSettings
        {
            Host = config.IP,
            Port = config.Port,
            ConnectTimeout = TimeSpan.FromSeconds(config.ConnectTimeoutSeconds ?? (int)profile.ConnectTimeout.TotalSeconds),
            ReadTimeout = TimeSpan.FromSeconds(config.ReadTimeoutSeconds ?? (int)profile.ReadTimeout.TotalSeconds),
            WriteTimeout = TimeSpan.FromSeconds(config.WriteTimeoutSeconds ?? (int)profile.WriteTimeout.TotalSeconds),
            ReceiveBufferSize = config.ReceiveBufferSize ?? profile.ReceiveBufferSize,
            MaxResponseBytes = config.MaxResponseBytes ?? profile.MaxResponseBytes,
            NoDelay = config.TcpNoDelay ?? profile.NoDelay
        };

        // Config overrides skip range checks, so a stored 0 or negative value, a bad port, or an
        // empty IP is caught here. Any of these throws PcPosTransportException with
        // InvalidSettings, so an unusable settings object is never returned.
        settings.Validate();

        return settings;
    }

    /// <summary>
    /// Saman, Mellat, Parsian and Pasargad get their own profiles; every other enum value falls
    /// through to Default.
    /// </summary>
    private static PcPosProviderTransportProfile GetProviderProfile(POSProviderTypes providerType)
    {
        return providerType switch
        {
            POSProviderTypes.Saman => Saman(),
            POSProviderTypes.Mellat => Mellat(),
            POSProviderTypes.Parsian => Parsian(),
            POSProviderTypes.Pasargad => Pasargad(),
            _ => Default()
        };
    }

    /// <summary>
    /// Each profile method returns a new instance on every call.
    /// </summary>
    private static PcPosProviderTransportProfile Saman() =>
        new()
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            WriteTimeout = TimeSpan.FromSeconds(10),
            ReadTimeout = TimeSpan.FromSeconds(75),
            ReceiveBufferSize = 8192,
            MaxResponseBytes = 8192,
            NoDelay = true
        };

    private static PcPosProviderTransportProfile Mellat() =>
        new()
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            WriteTimeout = TimeSpan.FromSeconds(10),
            ReadTimeout = TimeSpan.FromSeconds(90),
            ReceiveBufferSize = 8192,
            MaxResponseBytes = 8192,
            NoDelay = true
        };

    /// <summary>
    /// Uses 8 s connect and write timeouts and 4096-byte buffer and response limits.
    /// </summary>
    private static PcPosProviderTransportProfile Parsian() =>
        new()
        {
            ConnectTimeout = TimeSpan.FromSeconds(8),
            WriteTimeout = TimeSpan.FromSeconds(8),
            ReadTimeout = TimeSpan.FromSeconds(65),
            ReceiveBufferSize = 4096,
            MaxResponseBytes = 4096,
            NoDelay = true
        };

    /// <summary>
    /// 32 * 1024 is 32768 bytes for both the receive buffer and the maximum response size.
    /// </summary>
    private static PcPosProviderTransportProfile Pasargad() =>
        new()
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            WriteTimeout = TimeSpan.FromSeconds(10),
            ReadTimeout = TimeSpan.FromSeconds(90),
            ReceiveBufferSize = 32 * 1024,
            MaxResponseBytes = 32 * 1024,
            NoDelay = true
        };

    /// <summary>
    /// Matches the PcPosConnectionSettings property defaults: 10 s connect and write, 65 s read,
    /// 8192 bytes, with NoDelay on.
    /// </summary>
    private static PcPosProviderTransportProfile Default() =>
        new()
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            WriteTimeout = TimeSpan.FromSeconds(10),
            ReadTimeout = TimeSpan.FromSeconds(65),
            ReceiveBufferSize = 8192,
            MaxResponseBytes = 8192,
            NoDelay = true
        };
}
