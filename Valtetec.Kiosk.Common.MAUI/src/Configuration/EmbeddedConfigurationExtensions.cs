/*
 * Loads a JSON configuration file that is embedded as a manifest resource in the given assembly
 * and adds it to the MAUI app builder's configuration. If no resource has that name, it throws an
 * error that lists every resource the assembly does contain.
 */
using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace Valtetec.Kiosk.Common.MAUI.Configuration;
public static class EmbeddedConfigurationExtensions
{
    public static MauiAppBuilder AddEmbeddedJsonConfiguration(
        this MauiAppBuilder builder,
        Assembly assembly,
        string resourceName = "appsettings.json")
    {
        ArgumentNullException.ThrowIfNull(builder);
        ArgumentNullException.ThrowIfNull(assembly);

        var stream = assembly.GetManifestResourceStream(resourceName);

        if (stream is null)
        {
            // Listing the embedded names shows the exact spelling to pass as resourceName.
            var availableResources = string.Join(
                Environment.NewLine,
                assembly.GetManifestResourceNames());

            throw new InvalidOperationException(
                $"Embedded configuration resource '{resourceName}' " +
                $"was not found in assembly '{assembly.GetName().Name}'." +
                $"{Environment.NewLine}" +
                $"Available resources:{Environment.NewLine}{availableResources}");
        }

        builder.Configuration.AddJsonStream(stream);

        return builder;
    }
}
