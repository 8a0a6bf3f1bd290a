/*
 * Describes a template as a tree: the template holds top-level items and categories, and each
 * category holds its own items and subcategories. Items and categories carry per-language
 * translations and an optional page group, and an item may point at an image file given by id,
 * format, name and size.
 */
using Valtetec.Kiosk.Common.Contracts.TotalSolution;

namespace Valtetec.Kiosk.Application.DTOs.Template;

// Template shapes that CampaignMapsterConfig maps the back office's active campaign to.

public class TemplateDto
{
    public Guid Id { get; set; }
    public string Title { get; set; } = string.Empty;
    public List<TemplateItemDto> Items { get; set; } = [];
    public List<TemplateCategoryDto> Categories { get; set; } = [];
}

public class TemplateFileDto
{
    public Guid Id { get; set; }
    public string Format { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public long Size { get; set; }
}

public class TemplateItemDto
{
    public Guid Id { get; set; }
    public int Index { get; set; }
    public TemplateFileDto? Image { get; set; }
    public string Code { get; set; } = string.Empty;
    public PageGroupDto? PageGroup { get; set; }
    public List<TemplateItemTranslation> Translations { get; set; } = [];
}

public class TemplateCategoryDto
{
    public Guid Id { get; set; }
    public int Index { get; set; }
    public List<TemplateCategoryTranslationDto> Translations { get; set; } = [];
    public List<TemplateItemDto> Items { get; set; } = [];
    public PageGroupDto? PageGroup { get; set; }
    /// <summary>
    /// Categories nest without a fixed depth, so code that walks the tree has to recurse through
    /// this list.
    /// </summary>
    public List<TemplateCategoryDto> Categories { get; set; } = [];
}

public class TemplateItemTranslation : BaseDataTranslation
{
    public string? Title { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Price sits in the translation and is nullable, so each language entry may carry its own
    /// price or none.
    /// </summary>
    public decimal? Price { get; set; }
}

public class TemplateCategoryTranslationDto : BaseDataTranslation
{
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
}
