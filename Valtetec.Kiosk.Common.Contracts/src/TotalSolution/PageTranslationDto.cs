/*
 * Immutable record pairing a page title with an integer language value.
 */
namespace Valtetec.Kiosk.Common.Contracts.TotalSolution;
public record PageTranslationDto(string Title, int Language);
