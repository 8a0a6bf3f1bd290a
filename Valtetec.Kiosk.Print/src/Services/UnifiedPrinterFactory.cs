using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using Valtetec.Kiosk.Common.Contracts.Print.Enums;
using Valtetec.Kiosk.Common.Contracts.Print.Interfaces;
using Valtetec.Kiosk.Common.Contracts.Print.Models;

using Valtetec.Kiosk.Print.Errors;
using Valtetec.Kiosk.Print.Interfaces;
using Valtetec.Kiosk.Print.Providers.EscPos;
using Valtetec.Kiosk.Print.Validation;

namespace Valtetec.Kiosk.Print.Services;

/// <summary>
/// Creates the correct printer service from database configuration.
///
/// Purpose:
/// Keeps all printer creation logic in one place.
///
/// DI does not work for this because service creation depends
/// on runtime data loaded from the database.
///
/// Flow:
/// 1. Receive PrinterConfigurations
/// 2. Validate required configuration
/// 3. Choose the matching provider service
/// 4. Create the matching connection
/// 5. Return IPrinterService
/// </summary>
public sealed class UnifiedPrinterFactory : IPrinterStrategyFactory
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<UnifiedPrinterFactory> _logger;

    /// <summary>
    /// Creates a new factory.
    /// </summary>
    public UnifiedPrinterFactory
    (
        IServiceProvider serviceProvider,
        ILogger<UnifiedPrinterFactory> logger
    )
    {
        _serviceProvider = serviceProvider
                           ?? throw new ArgumentNullException(nameof(serviceProvider));

        _logger = logger
                  ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Create the correct printer service from configuration.
    /// </summary>
    public IPrinterService Create(PrinterConfigurations config)
    {
        // Checked outside the try block so a null configuration is not logged as a creation
        // failure, and so the catch block never reads from a null config.
        ArgumentNullException.ThrowIfNull(config);

        _logger.LogInformation(
            "Creating printer service. Provider={ProviderType}, Connection={ConnectionType}, PaperWidth={PaperWidth}, AutoCut={HasAutoCut}",
            config.ProviderType,
            config.ConnectionType,
            config.PaperWidth,
            config.HasAutoCut);

        try
        {
            // Validation runs before any branch so a bad configuration fails before a connection
            // object is built.
            PrinterConfigurationValidator.ValidateForCreate(config);

            // SmartPOS is checked before the ESC/POS path, so every other provider type falls
            // through to ESC/POS.
            if (config.ProviderType == PrinterProviderType.SmartPOS)
            {
                return CreateSmartPosPrinter(config);
            }

            return CreateEscPosPrinter(config);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Printer service creation failed. Provider={ProviderType}, Connection={ConnectionType}",
                config.ProviderType,
                config.ConnectionType);

            // Rethrowing with a bare throw keeps the original stack trace and exception type, so
            // callers still see the PrinterException error code after it is logged here.
            throw;
        }
    }

    /// <summary>
    /// Create ESC/POS printer service.
    /// </summary>
    private IPrinterService CreateEscPosPrinter(PrinterConfigurations config)
    {
        _logger.LogInformation(
            "Creating ESC/POS printer service. Connection={ConnectionType}",
            config.ConnectionType);

        var connection = CreateConnection(config);

        /*
         * Important:
         *
         * This passes only the connection.
         * It does not pass PrinterConfigurations into the provider.
         */
        var service = ActivatorUtilities.CreateInstance<EscPosPrinterService>(
            _serviceProvider,
            connection);

        _logger.LogInformation(
            "ESC/POS printer service created. Connection={ConnectionType}",
            config.ConnectionType);

        return service;
    }

    /// <summary>
    /// Create connection from database configuration.
    /// </summary>
    private IPrinterConnection CreateConnection(PrinterConfigurations config)
    {
        // Any connection type other than USB or TCPIP, including new enum values, ends in
        // UnsupportedConnectionType.
        return config.ConnectionType switch
        {
            PrinterConnectionType.Usb =>
                CreateUsbConnection(config),

            PrinterConnectionType.TcpIp =>
                CreateTcpConnection(config),

            _ =>
                throw new PrinterException(
                    PrinterErrorCode.UnsupportedConnectionType,
                    $"Printer connection type '{config.ConnectionType}' is not supported.")
        };
    }

    /// <summary>
    /// Create TCP/IP connection.
    /// </summary>
    private IPrinterConnection CreateTcpConnection(PrinterConfigurations config)
    {
        _logger.LogInformation(
            "Creating TCP/IP printer connection. IPAddress={IPAddress}, Port={Port}",
            config.IPAddress,
            config.Port);

        // The null-forgiving operator depends on ValidateForCreate having required an address and
        // port for TCP/IP.
        return ActivatorUtilities.CreateInstance<Connections.TCPIP.TcpPrinterConnection>(
            _serviceProvider,
            config.IPAddress!,
            config.Port);
    }

    /// <summary>
    /// Create USB connection.
    /// </summary>
    private IPrinterConnection CreateUsbConnection(PrinterConfigurations config)
    {
        _logger.LogInformation(
            "Creating USB printer connection. Platform={Platform}, PrinterName={PrinterName}",
            GetCurrentPlatformName(),
            config.PrinterName);

        // USB always builds the Windows connection; the printer name is assumed to be required for
        // USB by ValidateForCreate.
        return ActivatorUtilities.CreateInstance<Connections.USB.Windows.WindowsUsbConnection>(
            _serviceProvider,
            config.PrinterName!);
    }

    /// <summary>
    /// Create SmartPOS printer service.
    /// </summary>
    private IPrinterService CreateSmartPosPrinter(PrinterConfigurations config)
    {
        _logger.LogWarning(
            "SmartPOS printer was requested through Valtetec.Kiosk.Print, but SmartPOS print adapter is not wired yet. Provider={ProviderType}",
            config.ProviderType);

        // This always throws, so a SmartPOS configuration never yields a service from this
        // factory.
        throw new PrinterException(
            PrinterErrorCode.SmartPosProviderNotAvailable,
            "SmartPOS printing is not wired in Valtetec.Kiosk.Print yet. Add an explicit SmartPOS printer adapter/factory instead of resolving plain IPrinterService.");
    }

    /// <summary>
    /// Gets current platform name for logs.
    /// </summary>
    private static string GetCurrentPlatformName()
    {
        // Returned as a fixed value because the only USB connection created here is the Windows
        // one.
        return "Windows";
    }
}
