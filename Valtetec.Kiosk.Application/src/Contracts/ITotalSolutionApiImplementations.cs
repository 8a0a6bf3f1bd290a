/*
 * Lists the TotalSolution API calls: a health check, active campaign details per owner, a token
 * request and thumbnail bytes.
 */
using Valtetec.Kiosk.Application.DTOs.Tokens;
using Valtetec.Kiosk.Common.Contracts.TotalSolution;
using Valtetec.Kiosk.Domain.Entities.Settings;

namespace Valtetec.Kiosk.Application.Contracts;

public interface ITotalSolutionApiImplementations
{
    Task<string> HealthAsync();
    /// <summary>
    /// saleChannelId defaults to null, so callers may pass only the owner id.
    /// </summary>
    Task<ActiveCampaignDetailsDto> ActiveCampaignDetails(Guid ownerId, Guid? saleChannelId = null);
    Task<TokenValues> Token(TSTokenReqeust request);
    Task<byte[]> Thumbnail(Guid Id, Guid ownerId);
}
