using MediatR;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Valtetec.Kiosk.Application.Settings.SetSchedulesSettingsCommand;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.MAUI.DynamicPassword;
using Valtetec.Kiosk.Common.MAUI.Navigation;
using Valtetec.Kiosk.Common.MAUI.Toast;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Loc = Valtetec.Kiosk.Common.MAUI.Localization.Localization;

namespace Valtetec.Kiosk.Tests.CommonMaui;

/// <summary>
/// Shares one MauiApp and its navigation stack with the other tests in the collection, so each test
/// resets navigation before relying on it.
/// </summary>
[Collection("Maui")]
public sealed class CommonMauiJobsTests(MauiAppFixture host)
{
    /// <summary>Read on the UI thread.</summary>
    private static INavigation Navigation => Microsoft.Maui.Controls.Application.Current!.Windows[0].Page!.Navigation;
    private Task<Page> TopAsync() => host.Platform.RunAsync(() => Navigation.NavigationStack[^1]);

    private Task<T> ResetToAsync<T>() where T : INavigationViewModel<IView> => host.Platform.RunAsync(async () =>
    {
        await host.Get<INavigationService>().ResetAsync<T>();
        // The page's binding context is the view model the navigation service created for it.
        return (T)(await TopAsync()).BindingContext;
    });

    [Fact]
    public async Task Navigation_by_view_model_type_binds_each_page_and_keeps_the_stack()
    {
        var navigation = host.Get<INavigationService>();
        await host.Platform.RunAsync(async () =>
        {
            await navigation.ResetAsync<HomeViewModel>();
            var home = (HomePage)Navigation.NavigationStack.Single();
            // A reset loads the new page exactly once.
            Assert.Equal(1, home.BindingContext.Loads);

            await navigation.GoToAsync<ArgsViewModel, string>("order-7");
            var args = Assert.IsType<ArgsPage>(Navigation.NavigationStack[^1]);
            Assert.Equal("order-7", args.BindingContext.Args);

            await navigation.ReplaceAsync<HomeViewModel>();
            Assert.Equal([typeof(HomePage), typeof(HomePage)], Navigation.NavigationStack.Select(p => p.GetType()));
            // The replaced page loses its binding context.
            Assert.Null(((BindableObject)args).BindingContext);

            await navigation.GoToAsync<HomeViewModel>();
            // Back pops only the page just pushed, so two pages remain.
            await navigation.BackAsync();
            Assert.Equal(2, Navigation.NavigationStack.Count);

            await navigation.ResetAsync<ArgsViewModel, string>("again");
            Assert.Equal("again", ((ArgsViewModel)Navigation.NavigationStack.Single().BindingContext).Args);
            await navigation.GoToAsync<HomeViewModel>();
            // With no type, ResetAsync keeps only the root page, here the ArgsPage from the reset
            // above, args included.
            await navigation.ResetAsync();
            Assert.IsType<ArgsPage>(Navigation.NavigationStack.Single());
        });
    }

    [Fact]
    public void Form_validation_shows_translated_messages_once_live()
    {
        Loc.Instance.RegisterResourceFactory((key, _) => key == "name-required" ? "نام را وارد کنید" : null!);
        var form = new NameForm();

        Assert.False(form.IsValid);
        // Errors stay empty until live validation starts, even though the form is already invalid.
        Assert.Empty(form.Errors);

        form.StartLiveValidation();
        Assert.Equal("نام را وارد کنید", form.Errors[nameof(NameForm.Name)]);

        form.Name = "Kiosk";
        Assert.Empty(form.Errors);
        Assert.True(form.IsValid);
    }

    [Fact]
    public async Task Toast_is_shown_in_the_page_toast_host()
    {
        await ResetToAsync<HomeViewModel>();
        var toastHost = await host.Platform.RunAsync(async () => (await TopAsync()).GetVisualTreeDescendants().OfType<ToastHost>().Single());
        // The duration is short so the toast is gone well before the five-second wait ends.
        var shown = host.Get<IToastService>().ShowSuccess("ذخیره شد", new ToastOptions { Duration = TimeSpan.FromMilliseconds(100) });

        Assert.True(await host.WaitAsync(() => toastHost.GetVisualTreeDescendants().OfType<Microsoft.Maui.Controls.Label>().Any(l => l.Text == "ذخیره شد")));
        await shown.WaitAsync(TimeSpan.FromSeconds(5));
        // Once the toast has finished, no label is left in the host.
        Assert.False(await host.Platform.RunAsync(() => toastHost.GetVisualTreeDescendants().OfType<Microsoft.Maui.Controls.Label>().Any()));
    }

    [Fact]
    public async Task Error_overlay_shows_a_failed_load_and_restart_loads_again()
    {
        await host.Platform.RunAsync(async () =>
        {
            var navigation = host.Get<INavigationService>();
            await navigation.ResetAsync<HomeViewModel>();
            // A page built by hand, with a view model whose first load throws, pushed over the
            // home page.
            var vm = new HomeViewModel { FailNextLoad = true };
            var page = new HomePage();
            ((BindableObject)page).BindingContext = vm;
            await Navigation.PushAsync(page, false);

            var overlay = page.GetVisualTreeDescendants().OfType<Grid>().First(g => g.BindingContext is ErrorHandlerViewModel);
            Assert.True(overlay.IsVisible);
            Assert.Equal("load failed", vm.ErrorHandler.ErrorDescription);

            var restart = overlay.GetVisualTreeDescendants().OfType<Microsoft.Maui.Controls.Button>().Single();
            restart.Command.Execute(null);
            // Gives the restarted load time to run before the overlay is checked.
            await Task.Delay(50);
            Assert.False(overlay.IsVisible);
            Assert.Equal(2, vm.Loads);
        });
    }

    [Fact]
    public async Task Inactivity_opens_the_continue_sheet_with_the_stored_return_time_then_times_out()
    {
        // The sheet duration asserted below comes from these stored settings.
        await host.Get<ISender>().Send(new SetSchedulesSettingsCommand(6, 1, 20, 15));
        var sheet = host.Get<ContinueSessionBottomSheetViewModel>();
        var vm = await ResetToAsync<TimedViewModel>();
        var touch = await host.Platform.RunAsync(async () => (await TopAsync()).GetVisualTreeDescendants().OfType<Grid>()
            .SelectMany(g => g.GestureRecognizers).OfType<PointerGestureRecognizer>().Single().PointerPressedCommand);

        // A touch before the 300 ms timeout starts the wait again.
        await Task.Delay(200);
        await host.Platform.RunAsync(() => { touch.Execute(null); return true; });
        await Task.Delay(200);
        // The touch at 200 ms restarts the 300 ms wait, so at 400 ms the sheet is still closed.
        Assert.False(sheet.IsOpen);

        Assert.True(await host.WaitAsync(() => sheet.IsOpen));
        var bottomSheet = await host.Platform.RunAsync(async () => (await TopAsync()).GetVisualTreeDescendants().OfType<BottomSheet>().Single());
        Assert.True(await host.WaitAsync(() => bottomSheet.IsOpen));
        // The view model times out only after the sheet's own countdown runs out.
        Assert.False(vm.TimedOut.Task.IsCompleted);

        await vm.TimedOut.Task.WaitAsync(TimeSpan.FromSeconds(3));
        Assert.Equal(1, sheet.DurationSeconds);
        Assert.False(sheet.IsOpen);
        // Leave the timed page so later tests in the shared app do not start on it.
        await host.Platform.RunAsync(() => host.Get<INavigationService>().ResetAsync<HomeViewModel>());
    }

    [Fact]
    public void Dynamic_password_answers_the_challenge_code()
    {
        var code = DynamicPasswordUtility.GenerateRandomCode();
        Assert.Matches("^[a-z0-9]{10}$", code);
        // Characters 4 and 9, upper-cased, as decimal character codes: 'E' is 69 and 'J' is 74,
        // giving "6974".
        Assert.Equal("6974", DynamicPasswordUtility.GeneratePassword("abcdEfghiJ"));
        Assert.Equal($"{(int)char.ToUpperInvariant(code[4])}{(int)char.ToUpperInvariant(code[9])}", DynamicPasswordUtility.GeneratePassword(code));
        // Nine characters have no index 9, so no password is produced.
        Assert.Null(DynamicPasswordUtility.GeneratePassword("abcdEfghi"));
    }
}
