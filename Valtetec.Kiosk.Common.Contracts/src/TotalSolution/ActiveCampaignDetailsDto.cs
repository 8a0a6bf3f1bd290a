/*
 * Groups an active campaign's id and title with its campaign items and its category tree.
 */
namespace Valtetec.Kiosk.Common.Contracts.TotalSolution;

public sealed record ActiveCampaignDetailsDto(
    Guid Id,
    string Title,
    IReadOnlyList<CampaignItemDto> CampaignItems,
    IReadOnlyList<CampaignCategoryDto> CampaignCategories
);
