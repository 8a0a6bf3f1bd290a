/*
 * Keeps the ordered list of account allocation rows. Every change renumbers each row's Index and
 * Count before the change is announced, so their CanAdd, CanDelete and Position stay correct; the
 * factory picks the row type from the account and apportion types.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;

using Valtetec.Kiosk.Common.Contracts.Payment;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

public class BaseAccountAllocationItemCollection  : ObservableCollection<BaseAccountAllocationItemForm>
{
    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        // Example: removing the middle of three rows leaves two rows with Index 0 and 1 and Count
        // 2.
        for (var i = 0; i < Count; i++)
        {
            this[i].Index = i;
            this[i].Count = Count;
        }
        base.OnCollectionChanged(e);
    }

    public void Add(MultiAccountTypes? AccountType, DynamicApportionTypes? DynamicApportionType)
    {
        var item = CreateItemFactory(AccountType, DynamicApportionType);
        // An unsupported type combination adds nothing.
        if (item is null) return;
        Add(item);
    }

    public void ResetList(MultiAccountTypes? AccountType, DynamicApportionTypes? DynamicApportionType)
    {
        // After Clear, an unsupported combination leaves the list empty.
        Clear();
        var item = CreateItemFactory(AccountType, DynamicApportionType);
        if (item is null) return;
        Add(item);
    }
    private static BaseAccountAllocationItemForm? CreateItemFactory(MultiAccountTypes? AccountType, DynamicApportionTypes? DynamicApportionType)
    {
        // ByDynamicApportion needs ByPercentage or ByAmount, else null; other account types ignore
        // DynamicApportionType.
        return AccountType switch
        {
            MultiAccountTypes.ByDynamicApportion => DynamicApportionType switch
            {
                DynamicApportionTypes.ByPercentage => new AccountAllocationByPercentageForm(),
                DynamicApportionTypes.ByAmount => new AccountAllocationByAmountForm(),
                _ => null
            },
            MultiAccountTypes.ByIndex => new AccountAllocationByIndexForm(),
            MultiAccountTypes.ByMultiPurchaseIds => new AccountAllocationByPurchaseIdForm(),
            MultiAccountTypes.ByIBAN => new AccountAllocationByIbanForm(),
            _ => null,
        };
    }


}
