/*
 * Checks a printer configuration before a service is built from it and throws a PrinterException
 * with a specific error code for the first problem found. Null, undefined enum values and an
 * out-of-range paper width are checked for every provider. The Mock provider then returns without
 * connection checks. Usb needs a printer name and TcpIp needs an address and a port in range; any
 * other connection type is rejected.
 */
using Valtetec.Kiosk.Common.Contracts.Print.Enums;
using Valtetec.Kiosk.Common.Contracts.Print.Models;
using Valtetec.Kiosk.Print.Errors;

namespace Valtetec.Kiosk.Print.Validation
{
    public static class PrinterConfigurationValidator
    {
        private const int MinimumPort = 1;
        private const int MaximumPort = 65535;
        /// <summary>
        /// Inclusive bounds: 100 and 1200 pass, while 99 or 1201 throw InvalidConfiguration.
        /// </summary>
        private const int MinimumPaperWidth = 100;
        private const int MaximumPaperWidth = 1200;

        public static void ValidateForCreate(PrinterConfigurations? config)
        {
            if (config is null)
            {
                throw new PrinterException(
                    PrinterErrorCode.PrinterNotConfigured,
                    "Printer configuration is missing.");
            }

            ValidateEnumValue(config);
            ValidatePaperWidth(config);

            // A Mock configuration passes with no printer name, address or port, but it still
            // needs defined enum values and a paper width in range.
            if (config.ProviderType == PrinterProviderType.Mock)
            {
                return;
            }

            switch (config.ConnectionType)
            {
                case PrinterConnectionType.Usb:
                    ValidateUsb(config);
                    break;

                case PrinterConnectionType.TcpIp:
                    ValidateTcpIp(config);
                    break;

                // Only defined connection types other than Usb and TcpIp reach this branch,
                // because ValidateEnumValue has already rejected undefined values.
                default:
                    throw new PrinterException(
                        PrinterErrorCode.UnsupportedConnectionType,
                        $"Printer connection type '{config.ConnectionType}' is not supported.");
            }
        }

        private static void ValidateEnumValue(PrinterConfigurations config)
        {
            // Rejects numeric values cast to the enum that match no declared member.
            if (!Enum.IsDefined(typeof(PrinterProviderType), config.ProviderType))
            {
                throw new PrinterException(
                    PrinterErrorCode.UnsupportedProvider,
                    $"Printer provider type '{config.ProviderType}' is not defined.");
            }

            if (!Enum.IsDefined(typeof(PrinterConnectionType), config.ConnectionType))
            {
                throw new PrinterException(
                    PrinterErrorCode.UnsupportedConnectionType,
                    $"Printer connection type '{config.ConnectionType}' is not defined.");
            }
        }

        private static void ValidatePaperWidth(PrinterConfigurations config)
        {
            if (config.PaperWidth < MinimumPaperWidth ||
                config.PaperWidth > MaximumPaperWidth)
            {
                throw new PrinterException(
                    PrinterErrorCode.InvalidConfiguration,
                    $"Printer paper width '{config.PaperWidth}' is invalid. Expected range is {MinimumPaperWidth}-{MaximumPaperWidth} pixels.");
            }
        }

        private static void ValidateTcpIp(PrinterConfigurations config)
        {
            // Only checks that the address is not blank; its format is not parsed.
            if (string.IsNullOrWhiteSpace(config.IPAddress))
            {
                throw new PrinterException(
                    PrinterErrorCode.TcpInvalidEndpoint,
                    "TCP/IP printer IP address is required.");
            }

            // Inclusive range: 1 and 65535 pass, while 0 or 65536 throw TcpInvalidEndpoint.
            if (config.Port is < MinimumPort or > MaximumPort)
            {
                throw new PrinterException(
                    PrinterErrorCode.TcpInvalidEndpoint,
                    $"TCP/IP printer port '{config.Port}' is invalid. Valid range is {MinimumPort}-{MaximumPort}.");
            }
        }

        private static void ValidateUsb(PrinterConfigurations config)
        {
            // Only checks that the name is not blank; whether such a printer exists is not checked
            // here.
            if (string.IsNullOrWhiteSpace(config.PrinterName))
            {
                throw new PrinterException(
                    PrinterErrorCode.InvalidConfiguration,
                    "Windows USB/RAW printer name is required.");
            }
        }
    }
}
