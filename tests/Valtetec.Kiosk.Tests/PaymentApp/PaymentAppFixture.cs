// One platform a process: every MAUI test runs on the headless host's.
global using HeadlessPlatform = PaymentHost.HeadlessPlatform;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Payment;
using Valtetec.Kiosk.Common.MAUI.Toast;
using PaymentHost;
using Valtetec.Kiosk.Application.Settings.GetManagerSettingsQuery;
using Valtetec.Kiosk.Application.Settings.SetAppearanceSettingsCommand;

namespace Valtetec.Kiosk.Tests.PaymentApp;

[CollectionDefinition("PaymentApp", DisableParallelization = true)]
public sealed class PaymentAppCollection : ICollectionFixture<PaymentAppFixture>;

/// <summary>
/// The Payment app started from MauiProgram.CreateMauiApp() on the headless host's platform, with
/// the host's screen for taps, typing and scans.
/// </summary>
public sealed class PaymentAppFixture : IAsyncLifetime
{
    public HeadlessPlatform Platform => HeadlessPlatform.Instance;
    public Screen Screen => new(Platform);
    public T Get<T>() where T : notnull => Platform.App!.Services.GetRequiredService<T>();

    public Task InitializeAsync() => StartAsync();

    public async Task StartAsync()
    {
        await Platform.StopAsync();
        await Platform.StartAppAsync(MauiProgram.CreateMauiApp);
        // Toasts still show in the page's toast host, briefly, so a save does not hold a test 4 s.
        Get<IToastService>().ToastRequested += (_, e) => e.Options.Duration = TimeSpan.FromMilliseconds(50);
        Assert.NotEqual("SplashPage", await PageAsync("SplashPage", settled: false));
    }

    public Task DisposeAsync() => Platform.StopAsync();

    /// <summary>Waits until the page named is shown (or a few seconds pass) and returns the page shown.</summary>
    public async Task<string?> PageAsync(string expected, bool settled = true)
    {
        for (var waited = 0; waited < 5000; waited += 25)
        {
            var name = await Platform.RunAsync(() => Screen.CurrentPage?.GetType().Name);
            if (settled ? name == expected : name != expected && name is not null)
                return name;
            await Task.Delay(25);
        }
        return await Platform.RunAsync(() => Screen.CurrentPage?.GetType().Name);
    }

    public Task<T> ViewModelAsync<T>() => Platform.RunAsync(() => (T)Screen.CurrentPage!.BindingContext);

    public async Task SetStartPageAsync(bool landing)
    {
        var mediator = Get<ISender>();
        var settings = await mediator.Send(new GetManagerSettingsQuery());
        await mediator.Send(new SetAppearanceSettingsCommand(settings.KioskName, landing, settings.PrintReceiptMode));
    }
}
