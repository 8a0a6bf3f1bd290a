/*
 * Connection settings for an integration backend; every property is init-only, so changing a value
 * means building a new instance.
 */
using Valtetec.Kiosk.Common.Contracts.Integrations.Enums;
using System.Collections.Generic;

namespace Valtetec.Kiosk.Common.Contracts.Integrations.Models;

public class IntegrationConfigurations
{
    public IntegrationProviderType ProviderType { get; init; }
    public string ApiBaseUrl { get; init; } = string.Empty;
    public int? ApiPort { get; init; }
    public string ApiUsername { get; init; } = string.Empty;
    public string ApiPassword { get; init; } = string.Empty;
    public string DatabaseConnectionString { get; init; } = string.Empty;

    /// <summary>
    /// Starts empty; string keys compare ordinally and case-sensitively.
    /// </summary>
    public Dictionary<string, string> AdditionalSettings { get; init; } = new();
}
