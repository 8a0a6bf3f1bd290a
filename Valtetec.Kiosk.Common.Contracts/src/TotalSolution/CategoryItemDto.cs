/*
 * Links an item to a category by ItemId and CategoryId, and carries the item's display details.
 */
namespace Valtetec.Kiosk.Common.Contracts.TotalSolution;

public sealed record CategoryItemDto(
    Guid ItemId,
    Guid CategoryId,
    int Index,
    IReadOnlyList<ItemTranslationDto> Translations,
    FileIdInfoDto DefaultImage,
    string Code,
    bool Active,
    ItemType ItemType
);
