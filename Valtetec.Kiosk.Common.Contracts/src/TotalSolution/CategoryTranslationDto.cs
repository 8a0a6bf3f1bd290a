/*
 * Immutable record holding a required title and an optional description for one integer language.
 */
namespace Valtetec.Kiosk.Common.Contracts.TotalSolution;

public record CategoryTranslationDto(int Language, string Title, string? Description);
