/*
 * Ties a form view model to its view type for navigation.
 */
using Microsoft.Maui;

namespace Valtetec.Kiosk.Common.MAUI.ViewModels;

public abstract class BaseFormViewModel<TView> : FormViewModel<TView>, INavigationViewModel<TView>
    where TView : IView
{ }
