/*
 * Describes one campaign item, which keeps its own Id separate from the ItemId it points at.
 */
namespace Valtetec.Kiosk.Common.Contracts.TotalSolution;

public sealed record CampaignItemDto(
    Guid Id,
    Guid ItemId,
    int Index,
    IReadOnlyList<CampaignItemTranslationDto> Translations,
    FileIdInfoDto DefaultImage,
    string Code,
    bool Active,
    ItemType ItemType,
    PageGroupDto? PageGroup = null
);
