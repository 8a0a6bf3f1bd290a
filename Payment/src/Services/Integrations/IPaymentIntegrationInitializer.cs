using Microsoft.Extensions.Configuration;
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;
using Valtetec.Kiosk.Common.Settings.MAUI;
using Payment.Services.Flow;

namespace Payment.Services.Integrations;

/// <summary>
/// Contract for initializing the Integrations
/// </summary>
public interface IPaymentIntegrationInitializer
{
    /// <summary>
    /// Initialize the Integrations if not already connected.
    /// </summary>
    Task EnsureInitializedAsync();
}
