/*
 * Validation attribute that makes the decorated member required only when every listed sibling
 * property equals its target value. It reads those properties from the validated object by
 * reflection, and it treats null or an empty or whitespace-only string as missing.
 */
using System.ComponentModel.DataAnnotations;

namespace Valtetec.Kiosk.Common.MAUI.Attribute;

public record DependentRequiredItems(string DependentProperty, object TargetValue);

public sealed class DependentRequiredAttribute : ValidationAttribute
{
    public IList<DependentRequiredItems> Items { get; }

    public DependentRequiredAttribute(string dependentProperty, object targetValue)
        => Items = [new DependentRequiredItems(dependentProperty, targetValue)];

    public DependentRequiredAttribute(params DependentRequiredItems[] items)
        => Items = [.. items];

    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        var instance = validationContext.ObjectInstance;
        var type = instance.GetType();

        var allMatch = true;

        foreach (var item in Items)
        {
            // A property name that does not exist throws instead of failing validation.
            var prop = type.GetProperty(item.DependentProperty)
                ?? throw new InvalidOperationException($"Property '{item.DependentProperty}' not found.");

            var depValue = prop.GetValue(instance);
            // The static object.Equals is used, so a boxed int 3 matches a target of 3 but not 3L.
            // The first mismatch ends the loop and leaves the member optional.
            if (!Equals(depValue, item.TargetValue))
            {
                allMatch = false;
                break;
            }
        }

        // With an empty item list, allMatch stays true and the member is always required.
        if (allMatch && (value is null || (value is string s && string.IsNullOrWhiteSpace(s))))
        {
            // Items (Mode, 1) and (Kind, null) read "Mode = 1 and Kind = null".
            var conditionDescription = string.Join(" and ",
                Items.Select(x => $"{x.DependentProperty} = {x.TargetValue ?? "null"}"));

            return new ValidationResult(
                ErrorMessage ?? $"{validationContext.MemberName} is required when {conditionDescription}");
        }

        return ValidationResult.Success;
    }
}
