/*
 * Numbered option whose titles are held as a set of translations.
 */
namespace Valtetec.Kiosk.Common.Contracts.TotalSolution;

public record OptionDto
{
    public int Number { get; init; }

    public HashSet<OptionTranslationDto> Translations { get; init; } = [];
}
