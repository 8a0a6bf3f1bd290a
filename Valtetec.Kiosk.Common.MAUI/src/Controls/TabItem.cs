/*
 * Hosts one tab's content under a bindable Title that defaults to empty. SendAppearing takes
 * focus, then runs the binding context's LoadedCommand if the context is an IPageViewModel.
 * SendDisappearing calls a hook that does nothing unless a subclass overrides it.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Syncfusion.Maui.Inputs;

namespace Valtetec.Kiosk.Common.MAUI.Controls;

public class TabItem : ContentView
{
    public TabItem()
    {
    }

    public static readonly BindableProperty TitleProperty =
      BindableProperty.Create(
          nameof(Title),
          typeof(string),
          typeof(TabItem),
          "");

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    internal void SendAppearing()
    {
        Focus();
        OnAppearing();
    }

    internal void SendDisappearing()
    {
        OnDisappearing();
    }

    protected virtual void OnAppearing() 
    {
        if (this.BindingContext is Common.MAUI.ViewModels.IPageViewModel vm)
        {
            // Runs with a null parameter on each appearance, so the command repeats every time the
            // tab is shown again.
            if (vm.LoadedCommand?.CanExecute(null) == true)
            {
                vm.LoadedCommand.Execute(null);
            }
        }
    }
    protected virtual void OnDisappearing() 
    {
    }
}
