/*
 * Immutable record describing a file by identifier, name, format, size and hash code.
 */
namespace Valtetec.Kiosk.Common.Contracts.TotalSolution;
public record FileIdInfoDto(string Identifier, string Name, string Format, long Size, string HashCode);
