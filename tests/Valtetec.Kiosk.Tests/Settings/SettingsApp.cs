using System.Reflection;
using MediatR;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Hosting;
using Valtetec.Kiosk.Application;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Common.MAUI.Extensions;
using Valtetec.Kiosk.Common.MAUI.Toast;
using Valtetec.Kiosk.Common.Settings.MAUI;
using Valtetec.Kiosk.Infrastructure;
using Valtetec.Kiosk.Integrations.Pharmaceuticals.Extensions;
using Valtetec.Kiosk.Logging.Extensions;
using Valtetec.Kiosk.Print.Extensions;
using Valtetec.Kiosk.Tests.Application;
using Valtetec.Kiosk.Tests.CommonMaui;

namespace Valtetec.Kiosk.Tests.Settings;

/// <summary>
/// MAUI's statics are process-wide, so settings tests run one at a time and apart from the others.
/// </summary>
[CollectionDefinition("Settings", DisableParallelization = true)]
public sealed class SettingsCollection;

/// <summary>
/// The settings library registered as the app registers it (RegisterValtetecMauiCommon,
/// RegisterSettings, infrastructure, application, logging, print, integrations) on a fresh settings
/// database, started on the headless platform; the test runs on its UI thread.
/// </summary>
public sealed class SettingsApp : IAsyncDisposable
{
    private static bool _deviceInfoSet;

    public string Folder { get; } = Directory.CreateTempSubdirectory("kiosk-settings").FullName;
    public MauiApp App { get; }
    public IServiceProvider Services => App.Services;
    public ISender Mediator => Services.GetRequiredService<ISender>();
    public List<string> Exits { get; } = [];
    public List<string> Toasts { get; } = [];
    public Page Top => ((NavigationPage)Microsoft.Maui.Controls.Application.Current!.Windows[0].Page!).Navigation.NavigationStack[^1];

    private SettingsApp(Action<SettingsOptions>? configure)
    {
        var options = new SettingsOptions();
        configure?.Invoke(options);
        options.SettingsExited += _ => { Exits.Add("exited"); return Task.CompletedTask; };
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<SettingsTestApp>().RegisterValtetecMauiCommon().RegisterSettings(options);
        builder.Services.RegisterInfrastructureServices();
        builder.Services.RegisterApplicationServices();
        builder.Services.AddValtetecLogging(Folder);
        builder.Services.AddValtetecPrint();
        builder.Services.AddValtetecIntegrations();
        builder.Services.AddSingleton<IPathProvider>(new KioskHost.TempFolder(Folder));
        App = builder.Build();
    }

    /// <summary>
    /// Starts an app on the UI thread and runs the test there.
    /// </summary>
    public static Task RunAsync(Func<SettingsApp, Task> test, Action<SettingsOptions>? configure = null) =>
        HeadlessPlatform.Instance.RunAsync(async () =>
        {
            if (!_deviceInfoSet)
            {
                typeof(DeviceInfo).GetMethod("SetCurrent", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [new TestDeviceInfo()]);
                _deviceInfoSet = true;
            }
            await using var app = new SettingsApp(configure);
            await app.Services.GetRequiredService<IDbContextInitializer>().InitializeAsync();
            await app.Services.GetRequiredService<IOptionService>().ReloadAsync();
            await HeadlessPlatform.Instance.StartAsync(app.App);
            // Plays the page's toast host: takes each toast, notes it and reports it shown.
            app.Services.GetRequiredService<IToastService>().ToastRequested += (_, e) =>
            {
                if (!(bool)Internal(e, "TryHandle")!) return;
                app.Toasts.Add($"{e.Options.State}: {e.Options.Message}");
                Internal(e, "Complete");
            };
            await test(app);
        });

    /// <summary>
    /// The view model of the page on top, after its load has run.
    /// </summary>
    public async Task<T> TopAsync<T>()
    {
        var vm = (T)Top.BindingContext;
        await LoadAsync(vm!);
        return vm;
    }

    /// <summary>
    /// Runs a view model's load command (what its page runs when it appears) and waits for it.
    /// </summary>
    public static Task LoadAsync(object vm)
    {
        var page = vm.GetType().GetInterface("IPageViewModel")!;
        var command = (CommunityToolkit.Mvvm.Input.IAsyncRelayCommand)page.GetProperty("LoadedCommand", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(vm)!;
        return command.ExecuteAsync(null);
    }

    private static object? Internal(object target, string method) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(target, null);

    public async ValueTask DisposeAsync()
    {
        await App.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }

    private sealed class TestDeviceInfo : IDeviceInfo
    {
        public string Model => "test";
        public string Manufacturer => "test";
        public string Name => "kiosk";
        public string VersionString => "14";
        public Version Version => new(14, 0);
        public DevicePlatform Platform => DevicePlatform.Android;
        public DeviceIdiom Idiom => DeviceIdiom.Tablet;
        public DeviceType DeviceType => DeviceType.Physical;
    }
}

/// <summary>
/// The dictionaries that the app's App.xaml merges from Valtetec.Kiosk.Common.MAUI, then Valtetec.Kiosk.Common.Settings.MAUI's.
/// </summary>
public sealed class SettingsTestApp : TestApp
{
    public SettingsTestApp() => Resources.MergedDictionaries.Add(new Valtetec.Kiosk.Common.Settings.MAUI.Resources.Styles.Styles());
}
