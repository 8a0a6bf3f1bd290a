/*
 * Success flag and optional error text from posting a payment.
 */
namespace Valtetec.Kiosk.Common.Contracts.Integrations.Models;

public class IntegrationPostResult
{
    public bool IsSuccess { get; set; }
    public string? ErrorMessage { get; set; }
}
