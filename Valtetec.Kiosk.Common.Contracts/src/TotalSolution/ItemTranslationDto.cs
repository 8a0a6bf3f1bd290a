/*
 * Immutable record of title, non-nullable price and optional description for one integer language.
 */
namespace Valtetec.Kiosk.Common.Contracts.TotalSolution;
public record ItemTranslationDto(string Title, decimal Price, string? Description, int Language);
