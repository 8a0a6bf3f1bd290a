/*
 * Title for one language, compared by both values as a positional record.
 */
namespace Valtetec.Kiosk.Common.Contracts.TotalSolution;

public record OptionTranslationDto(
    string Title,
    int Language);
