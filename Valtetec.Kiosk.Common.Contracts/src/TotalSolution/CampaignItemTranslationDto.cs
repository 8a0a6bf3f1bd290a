/*
 * Immutable record pairing an integer language with an optional price, minimum and maximum.
 */
namespace Valtetec.Kiosk.Common.Contracts.TotalSolution;

public record CampaignItemTranslationDto(int Language, decimal? Price, decimal? MinPrice, decimal? MaxPrice);
