/*
 * Mapster rules that turn campaign contract DTOs into the template DTO tree. A campaign becomes a
 * template, its items and categories go through the item and category rules below, and categories
 * recurse through their own child categories. Members not named in a rule fall back to Mapster's
 * default same-name matching.
 */
using Mapster;
using Valtetec.Kiosk.Application.DTOs.Template;
using Valtetec.Kiosk.Common.Contracts.TotalSolution;
using System.Diagnostics.CodeAnalysis;

namespace Valtetec.Kiosk.Application.Mapping;

public sealed class CampaignMapsterConfig : IRegister
{
    /// <summary>
    /// Registers the mapping rules from the campaign contracts to the template types.
    /// </summary>
    /// <param name="config">The type adapter configuration used to register mapping rules between the source and
    /// destination types.</param>
    public void Register(TypeAdapterConfig config)
    {
        config.NewConfig<ActiveCampaignDetailsDto, TemplateDto>()
           .Map(dest => dest.Id, src => src.Id)
           .Map(dest => dest.Title, src => src.Title)
           .Map(dest => dest.Items, src => src.CampaignItems)
           .Map(dest => dest.Categories, src => src.CampaignCategories);

        // Guid.Parse throws when Identifier is null or not a valid GUID, so one bad file
        // identifier fails the whole mapping.
        config.NewConfig<FileIdInfoDto, TemplateFileDto>()
            .Map(dest => dest.Id, src => Guid.Parse(src.Identifier))
            .Map(dest => dest.Format, src => src.Format)
            .Map(dest => dest.Name, src => src.Name)
            .Map(dest => dest.Size, src => src.Size);

        // Null codes become empty strings, so a mapped item's Code is never null. The item's
        // DefaultImage becomes the template image.
        config.NewConfig<CampaignItemDto, TemplateItemDto>()
            .Map(dest => dest.Id, src => src.ItemId)
            .Map(dest => dest.Index, src => src.Index)
            .Map(dest => dest.Image, src => src.DefaultImage)
            .Map(dest => dest.Code, src => src.Code ?? string.Empty)
            .Map(dest => dest.PageGroup, src => src.PageGroup)
            .Map(dest => dest.Translations, src => src.Translations);

        // Category items map like campaign items, but no PageGroup rule is given, so that member
        // relies on default matching.
        config.NewConfig<CategoryItemDto, TemplateItemDto>()
            .Map(dest => dest.Id, src => src.ItemId)
            .Map(dest => dest.Index, src => src.Index)
            .Map(dest => dest.Image, src => src.DefaultImage)
            .Map(dest => dest.Code, src => src.Code ?? string.Empty)
            .Map(dest => dest.Translations, src => src.Translations);

        // Nested Categories go back through this same rule, and CategoryItems go through the
        // category-item rule above.
        config.NewConfig<CampaignCategoryDto, TemplateCategoryDto>()
            .Map(dest => dest.Id, src => src.Id)
            .Map(dest => dest.Index, src => src.Index)
            .Map(dest => dest.Translations, src => src.Translations)
            .Map(dest => dest.Items, src => src.CategoryItems)
            .Map(dest => dest.PageGroup, src => src.PageGroup)
            .Map(dest => dest.Categories, src => src.Categories);

        // Only Price is named, so title and description come from default matching, if the source
        // has such members.
        config.NewConfig<CampaignItemTranslationDto, DTOs.Template.TemplateItemTranslation>()
            .Map(dest => dest.Price, src => src.Price);

        config.NewConfig<ItemTranslationDto, DTOs.Template.TemplateItemTranslation>()
            .Map(dest => dest.Title, src => src.Title)
            .Map(dest => dest.Description, src => src.Description)
            .Map(dest => dest.Price, src => src.Price);

        config.NewConfig<CategoryTranslationDto, TemplateCategoryTranslationDto>()
            .Map(dest => dest.Title, src => src.Title)
            .Map(dest => dest.Description, src => src.Description);
    }
}
