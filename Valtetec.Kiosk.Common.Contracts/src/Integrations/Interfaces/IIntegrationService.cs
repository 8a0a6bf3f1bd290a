/*
 * Contract for one integration backend: look up an order by barcode, report a finished payment
 * back, and check that the backend answers.
 */
using Valtetec.Kiosk.Common.Contracts.Integrations.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Valtetec.Kiosk.Common.Contracts.Integrations.Interfaces;

public interface IIntegrationService
{
    Task<IntegrationFetchResult> FetchDataAsync(string barcode, CancellationToken token = default);
    Task<IntegrationPostResult> PostPaymentAsync(OrderDto order, CancellationToken token = default);
    Task<bool> HealthCheckAsync(CancellationToken token = default);
}
