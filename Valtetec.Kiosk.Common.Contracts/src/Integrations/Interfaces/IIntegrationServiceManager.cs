/*
 * Exposes the same three integration calls plus a settings lifecycle: InitializeAsync takes a
 * first IntegrationConfigurations, UpdateSettingsAsync passes a replacement, and CurrentConfig
 * reads the settings back.
 */
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Valtetec.Kiosk.Common.Contracts.Integrations.Interfaces;

public interface IIntegrationServiceManager
{
    IntegrationConfigurations CurrentConfig { get; }

    Task InitializeAsync(IntegrationConfigurations config);
    Task UpdateSettingsAsync(IntegrationConfigurations newConfig);

    Task<IntegrationFetchResult> FetchDataAsync(string barcode, CancellationToken token = default);
    Task<IntegrationPostResult> PostPaymentAsync(OrderDto order, CancellationToken token = default);
    Task<bool> HealthCheckAsync(CancellationToken token = default);
}
