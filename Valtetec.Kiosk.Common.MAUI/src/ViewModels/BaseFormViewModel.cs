/*
 * Gives form view models a non-generic base that only inherits FormViewModel.
 */
namespace Valtetec.Kiosk.Common.MAUI.ViewModels;

public abstract class BaseFormViewModel : FormViewModel { }
