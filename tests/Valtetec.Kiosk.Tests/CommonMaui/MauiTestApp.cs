/*
 * Test host for the shared MAUI layer. MauiAppFixture builds one app from the real MAUI,
 * infrastructure, application and logging registrations plus a few small test pages, initialises
 * the database, and starts the app on the headless platform. Classes in the Maui collection run
 * one at a time and can take that single instance. The pages and view models below give tests
 * hooks to watch loading, argument passing, inactivity timeouts and property validation. WaitAsync
 * polls UI-thread state until a condition holds or time runs out.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using Valtetec.Kiosk.Application;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Common.MAUI.Controls;
using Valtetec.Kiosk.Common.MAUI.Extensions;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.MAUI.Resources.Styles;
using Valtetec.Kiosk.Infrastructure;
using Valtetec.Kiosk.Logging.Extensions;

namespace Valtetec.Kiosk.Tests.CommonMaui;

/// <summary>
/// Parallelization is off for this collection, so its test classes run one after another against
/// the one fixture and the shared headless platform.
/// </summary>
[CollectionDefinition("Maui", DisableParallelization = true)]
public sealed class MauiCollection : ICollectionFixture<MauiAppFixture>;

/// <summary>
/// A MauiApp built through the app's own registration (RegisterValtetecMauiCommon, the application
/// and infrastructure services on a fresh database), started on the headless platform.
/// </summary>
public sealed class MauiAppFixture : IAsyncLifetime
{
    /// <summary>
    /// Instance is shared, so every fixture and test works against the same headless platform.
    /// </summary>
    public HeadlessPlatform Platform => HeadlessPlatform.Instance;
    public MauiApp App { get; private set; } = null!;
    public T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<TestApp>().RegisterValtetecMauiCommon();
        builder.Services.RegisterInfrastructureServices();
        builder.Services.RegisterApplicationServices();
        builder.Services.AddValtetecLogging(Platform.AppDataDirectory);
        // Registered as transient, so each resolution creates a new page and view model and no
        // state carries over between tests.
        builder.Services.AddTransient<HomePage>().AddTransient<HomeViewModel>()
            .AddTransient<ArgsPage>().AddTransient<ArgsViewModel>()
            .AddTransient<TimedPage>().AddTransient<TimedViewModel>();
        App = builder.Build();
        // This runs after Build because it resolves from the built provider, and before StartAsync
        // so the database exists before any page loads.
        await Get<IDbContextInitializer>().InitializeAsync();
        await Platform.StartAsync(App);
    }

    public Task DisposeAsync() => App.DisposeAsync().AsTask();

    /// <summary>Waits until the condition, read on the UI thread, holds.</summary>
    public async Task<bool> WaitAsync(Func<bool> condition, int milliseconds = 3000)
    {
        // Checks every 20 ms, so the default 3000 allows at most 150 checks. Only the delays count
        // toward the limit, not the time spent inside RunAsync.
        for (var waited = 0; waited < milliseconds; waited += 20)
        {
            // The condition is evaluated through Platform.RunAsync so that it reads view state on
            // the UI thread.
            if (await Platform.RunAsync(condition))
                return true;
            await Task.Delay(20);
        }
        return false;
    }
}

/// <summary>The app's resources, merged as the Payment app merges them.</summary>
public class TestApp : Microsoft.Maui.Controls.Application
{
    public TestApp()
    {
        // Written in full so the name resolves to the kiosk's colour dictionary rather than
        // another Colors type in scope.
        Resources.MergedDictionaries.Add(new Valtetec.Kiosk.Common.MAUI.Resources.Styles.Colors());
        Resources.MergedDictionaries.Add(new DesignTokens());
        Resources.MergedDictionaries.Add(new Styles());
    }

    /// <summary>
    /// The window opens on a NavigationPage over a blank page, which gives tests a navigation stack
    /// to push the pages below onto.
    /// </summary>
    protected override Window CreateWindow(IActivationState? activationState) => new(new NavigationPage(new ContentPage()));
}

public sealed class HomePage : BaseContentPage<HomeViewModel>;

public sealed class HomeViewModel : BaseViewModel<HomePage>
{
    public int Loads { get; private set; }
    public bool FailNextLoad { get; set; }

    protected override Task OnLoadedAsync() => ExecuteAsync(() =>
    {
        // Counts every attempt, including the failing one, so a test can tell a retried load from
        // a skipped one.
        Loads++;
        if (FailNextLoad)
        {
            // Cleared before throwing, so only one load fails and the next one succeeds.
            FailNextLoad = false;
            throw new InvalidOperationException("load failed");
        }
        return Task.CompletedTask;
    });
}

public sealed class ArgsPage : BaseContentPage<ArgsViewModel>;

public sealed class ArgsViewModel : BaseViewModel<ArgsPage, string>
{
    public string? Args { get; private set; }
    /// <summary>
    /// Keeps the argument handed to the view model so a test can read it back.
    /// </summary>
    public override void OnApplyArgs(string args) => Args = args;
}

/// <summary>A page with no sheet of its own: the page template carries the continue-session sheet.</summary>
public sealed class TimedPage : BaseContentPage<TimedViewModel>;

public sealed class TimedViewModel : TimedBaseViewModel<TimedPage>
{
    /// <summary>
    /// RunContinuationsAsynchronously stops the awaiting test from running inline on the thread
    /// that signals the timeout.
    /// </summary>
    public TaskCompletionSource TimedOut { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Short enough that a test can wait out the inactivity timer in well under a second.
    /// </summary>
    protected override TimeSpan InactivityTimeout => TimeSpan.FromMilliseconds(300);
    protected override Task OnInactivityTimeoutAsync()
    {
        // Uses TrySetResult, so a second timeout after the first leaves the task completed without
        // throwing.
        TimedOut.TrySetResult();
        return Task.CompletedTask;
    }
}

public sealed class NameForm : BaseFormViewModel
{
    private string? _name;

    [Required(ErrorMessage = "name-required")]
    public string? Name
    {
        get => _name;
        // validate: true asks SetProperty to validate on each assignment. Required fails for null,
        // empty or whitespace-only strings, and its error text is the name-required key.
        set => SetProperty(ref _name, value, validate: true);
    }
}
