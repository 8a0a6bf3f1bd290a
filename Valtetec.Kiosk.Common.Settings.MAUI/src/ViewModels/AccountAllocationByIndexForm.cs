namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

public partial class AccountAllocationByIndexForm : AccountAllocationByIbanForm
{
}
