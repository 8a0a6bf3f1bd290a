/*
 * Chooses one of five settable templates for an account allocation form by testing the item's
 * runtime type, returning null when no case matches or the matching template property was never
 * assigned.
 */
using Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

namespace Valtetec.Kiosk.Common.Settings.MAUI.Views.Controls;

/// <summary>Selects the appropriate DataTemplate for an account allocation item based on its runtime type.</summary>
public class AccountItemTemplateSelector : DataTemplateSelector
{
	public DataTemplate? AmountTemplate { get; set; }

	public DataTemplate? PercentageTemplate { get; set; }

	public DataTemplate? IndexTemplate { get; set; }

	public DataTemplate? MultiPurchaseTemplate { get; set; }

	public DataTemplate? IBANTemplate { get; set; }

	protected override DataTemplate? OnSelectTemplate(object item, BindableObject container)
	{
		// Each type pattern also matches derived types, so the first listed case that fits decides
		// the template.
		switch (item)
		{
			case AccountAllocationByPercentageForm _:
				return PercentageTemplate;
			case AccountAllocationByAmountForm _:
				return AmountTemplate;
			case AccountAllocationByIndexForm _:
				return IndexTemplate;
			case AccountAllocationByPurchaseIdForm _:
				return MultiPurchaseTemplate;
			case AccountAllocationByIbanForm _:
				return IBANTemplate;
			// Any other item, including null, gets no template.
			default:
				return null;
		}
	}
}
