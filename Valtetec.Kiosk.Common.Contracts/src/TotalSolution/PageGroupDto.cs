/*
 * Bundles translation and page sets with an optional colour string and background file;
 * translations are records, so equal ones collapse into one set entry.
 */
using System.Collections.Generic;

namespace Valtetec.Kiosk.Common.Contracts.TotalSolution;
public record PageGroupDto(HashSet<PageGroupTranslationDto> Translations, HashSet<PageDto> Pages, string? ElementHexColor, FileIdInfoDto? Background);
