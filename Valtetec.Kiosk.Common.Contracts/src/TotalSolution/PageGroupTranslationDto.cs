/*
 * Immutable record of a title and optional element text for one integer language.
 */
namespace Valtetec.Kiosk.Common.Contracts.TotalSolution;
public record PageGroupTranslationDto(string Title, string? ElementText, int Language);
