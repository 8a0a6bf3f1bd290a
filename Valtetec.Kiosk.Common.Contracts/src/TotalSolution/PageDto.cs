/*
 * Describes one page with its translations and options held in sets. ViewType is nullable, so a
 * page may have no representation set.
 */
namespace Valtetec.Kiosk.Common.Contracts.TotalSolution;

public record PageDto
{
    public PageType PageType { get; init; }
    public HashSet<PageTranslationDto> PageTranslations { get; init; } = [];
    public bool IsRequired { get; init; }
    public string? AccessKey { get; init; }
    public HashSet<OptionDto> Options { get; init; } = [];

    public PageOptionRepresentType? ViewType { get; init; }
}
