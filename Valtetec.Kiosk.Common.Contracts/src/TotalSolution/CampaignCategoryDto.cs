/*
 * Describes one campaign category as a tree node: Categories holds nested child categories of this
 * same record, and ParentCategoryId is nullable.
 */
namespace Valtetec.Kiosk.Common.Contracts.TotalSolution;

public sealed record CampaignCategoryDto(
    Guid Id,
    Guid? ParentCategoryId,
    int Index,
    IReadOnlyList<CategoryTranslationDto> Translations,
    string Name,
    bool Active,
    IReadOnlyList<CategoryItemDto> CategoryItems,
    IReadOnlyList<CampaignCategoryDto> Categories,
    PageGroupDto? PageGroup = null
);
