// Stand-in for the platform (Windows App SDK on the kiosk) under the headless host and the tests: one
// UI thread that is the Dispatcher and MainThread, the Essentials hooks (app-data folder, preferences
// in memory, app and device info), and the app's start as a platform does it. MAUI's statics are
// process-wide, so there is one platform a process.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;

namespace PaymentHost;

public sealed class HeadlessPlatform : SynchronizationContext, IDispatcher, IDispatcherProvider
{
    private static HeadlessPlatform? _current;
    private readonly BlockingCollection<Action> _queue = [];
    private readonly Thread _thread;

    public string AppDataDirectory { get; }
    public MauiApp? App { get; private set; }
    private MauiApp? _givenApp;
    private bool _ownsApp;

    /// <summary>Exceptions that escaped work run on the UI thread (async void handlers included).</summary>
    public ConcurrentQueue<Exception> Errors { get; } = new();

    /// <summary>Sets the platform up once a process; a later call returns the same platform.</summary>
    public static HeadlessPlatform Start(string appDataDirectory)
    {
        lock (typeof(HeadlessPlatform))
            return _current ??= new HeadlessPlatform(Path.GetFullPath(appDataDirectory));
    }

    /// <summary>The platform with a temporary app-data folder, deleted when the process ends (tests).</summary>
    public static HeadlessPlatform Instance
    {
        get
        {
            lock (typeof(HeadlessPlatform))
            {
                if (_current is not null)
                    return _current;
                var platform = Start(Directory.CreateTempSubdirectory("kiosk-maui").FullName);
                AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(platform.AppDataDirectory, true);
                return platform;
            }
        }
    }

    private HeadlessPlatform(string appDataDirectory)
    {
        AppDataDirectory = Directory.CreateDirectory(appDataDirectory).FullName;
        _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        _thread.Start();
        DispatcherProvider.SetCurrent(this);
        // The Essentials setters are internal (MAUI's own tests reach them through InternalsVisibleTo).
        SetInternal(typeof(MainThread), "SetCustomImplementation", (Func<bool>)(() => !IsDispatchRequired), (Action<Action>)(a => Dispatch(a)));
        SetInternal(typeof(FileSystem), "SetCurrent", new Files(AppDataDirectory));
        SetInternal(typeof(Preferences), "SetDefault", new MemoryPreferences());
        SetInternal(typeof(AppInfo), "SetCurrent", new Info());
        SetInternal(typeof(DeviceInfo), "SetCurrent", new Device());
    }

    private static void SetInternal(Type type, string method, params object[] args) =>
        type.GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, args);

    private void Loop()
    {
        SetSynchronizationContext(this);
        foreach (var action in _queue.GetConsumingEnumerable())
        {
            // An exception from queued work is kept in Errors and the loop goes on, whereas on the
            // platform's UI thread it is raised as the app's unhandled exception.
            try { action(); }
            catch (Exception ex) { Errors.Enqueue(ex); }
        }
    }

    /// <summary>
    /// Starts the app as a platform does, on the UI thread: builds the MauiApp, sets
    /// IPlatformApplication, gives the Application a handler that holds its MauiContext, and creates
    /// and activates its window, so its first page appears.
    /// </summary>
    public Task<Microsoft.Maui.Controls.Application> StartAppAsync(Func<MauiApp> createMauiApp) => RunAsync(() =>
    {
        var mauiApp = App = createMauiApp();
        _ownsApp = mauiApp != _givenApp;
        var context = new MauiContext(mauiApp.Services);
        var platformApp = new PlatformApplication(mauiApp.Services);
        IPlatformApplication.Current = platformApp;
        var app = (Microsoft.Maui.Controls.Application)mauiApp.Services.GetRequiredService<IApplication>();
        platformApp.Application = app;
        Microsoft.Maui.Controls.Application.Current = app;
        app.Handler = new AppHandler(context);
        // No native window is made: the window only gets Created and Activated, and nothing here
        // ever deactivates, stops or destroys it, not even StopAsync.
        var window = ((IApplication)app).CreateWindow(new ActivationState(context));
        window.Created();
        window.Activated();
        return app;
    });

    /// <summary>Starts an app that is already built; its builder disposes it.</summary>
    public Task<Microsoft.Maui.Controls.Application> StartAsync(MauiApp mauiApp) => StartAppAsync(() => _givenApp = mauiApp);

    /// <summary>Closes the app as its process would end: no app is current afterwards.</summary>
    public Task StopAsync() => RunAsync(async () =>
    {
        Microsoft.Maui.Controls.Application.Current = null;
        IPlatformApplication.Current = null;
        if (App is { } app && _ownsApp)
            await app.DisposeAsync();
        App = null;
    });

    /// <summary>Runs the work on the UI thread; its awaits come back to the UI thread.</summary>
    public Task<T> RunAsync<T>(Func<Task<T>> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Dispatch(async () =>
        {
            try { done.SetResult(await work()); }
            catch (Exception ex) { done.SetException(ex); }
        });
        return done.Task;
    }

    public Task RunAsync(Func<Task> work) => RunAsync(async () => { await work(); return true; });

    public Task<T> RunAsync<T>(Func<T> work) => RunAsync(() => Task.FromResult(work()));

    public override void Post(SendOrPostCallback d, object? state) => Dispatch(() => d(state));

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (IsDispatchRequired)
            RunAsync(() => { d(state); return true; }).GetAwaiter().GetResult();
        else
            d(state);
    }

    public bool IsDispatchRequired => Thread.CurrentThread != _thread;

    public bool Dispatch(Action action)
    {
        _queue.Add(action);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        _ = Task.Delay(delay).ContinueWith(_ => Dispatch(action), TaskScheduler.Default);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(this);

    IDispatcher? IDispatcherProvider.GetForCurrentThread() => this;

    private sealed class UiTimer(HeadlessPlatform platform) : IDispatcherTimer
    {
        private Timer? _timer;
        public TimeSpan Interval { get; set; }
        public bool IsRepeating { get; set; } = true;
        public bool IsRunning => _timer is not null;
        public event EventHandler? Tick;

        public void Start()
        {
            Stop();
            _timer = new Timer(_ => platform.Dispatch(OnTick), null, Interval, IsRepeating ? Interval : Timeout.InfiniteTimeSpan);
        }

        public void Stop()
        {
            _timer?.Dispose();
            _timer = null;
        }

        private void OnTick()
        {
            if (!IsRepeating)
                Stop();
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }

    private sealed class PlatformApplication(IServiceProvider services) : IPlatformApplication
    {
        public IServiceProvider Services { get; } = services;
        public IApplication Application { get; set; } = null!;
    }

    /// <summary>Holds the app's MauiContext, where Application.Handler.MauiContext is read.</summary>
    private sealed class AppHandler(IMauiContext context) : IElementHandler
    {
        public object? PlatformView => null;
        public IElement? VirtualView { get; private set; }
        public IMauiContext? MauiContext { get; private set; } = context;
        public void SetMauiContext(IMauiContext mauiContext) => MauiContext = mauiContext;
        public void SetVirtualView(IElement view) => VirtualView = view;
        public void UpdateValue(string property) { }
        public void Invoke(string command, object? args = null) { }
        public void DisconnectHandler() => VirtualView = null;
    }

    private sealed class Files(string folder) : IFileSystem
    {
        public string CacheDirectory => Directory.CreateDirectory(Path.Combine(folder, "cache")).FullName;
        public string AppDataDirectory => folder;
        public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(Path.Combine(AppContext.BaseDirectory, filename)));
        public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(Path.Combine(AppContext.BaseDirectory, filename)));
    }

    /// <summary>
    /// Values live in a dictionary and are lost when the process ends, unlike the platform's
    /// Preferences, which persist between runs.
    /// </summary>
    private sealed class MemoryPreferences : IPreferences
    {
        private readonly ConcurrentDictionary<(string?, string), object?> _values = new();
        public bool ContainsKey(string key, string? sharedName = null) => _values.ContainsKey((sharedName, key));
        public void Remove(string key, string? sharedName = null) => _values.TryRemove((sharedName, key), out _);
        public void Clear(string? sharedName = null)
        {
            foreach (var key in _values.Keys.Where(k => k.Item1 == sharedName))
                _values.TryRemove(key, out _);
        }
        public void Set<T>(string key, T value, string? sharedName = null) => _values[(sharedName, key)] = value;
        public T Get<T>(string key, T defaultValue, string? sharedName = null) =>
            _values.TryGetValue((sharedName, key), out var value) && value is T typed ? typed : defaultValue;
    }

    /// <summary>
    /// Every value is fixed and ShowSettingsUI does nothing, unlike the platform's AppInfo, which
    /// reads name and version from the app and theme and layout direction from the system.
    /// </summary>
    private sealed class Info : IAppInfo
    {
        public string PackageName => "Payment";
        public string Name => "Payment";
        public string VersionString => "1.0.0";
        public Version Version => new(1, 0, 0);
        public string BuildString => "1";
        public void ShowSettingsUI() { }
        public AppTheme RequestedTheme => AppTheme.Light;
        public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
        public LayoutDirection RequestedLayoutDirection => LayoutDirection.RightToLeft;
    }

    /// <summary>
    /// Model, maker, platform, idiom and type are fixed, where the platform's DeviceInfo reports
    /// WinUI and the hardware's own values.
    /// </summary>
    private sealed class Device : IDeviceInfo
    {
        public string Model => "Headless";
        public string Manufacturer => "PaymentHost";
        public string Name => Environment.MachineName;
        public string VersionString => Environment.OSVersion.VersionString;
        public Version Version => Environment.OSVersion.Version;
        public DevicePlatform Platform => DevicePlatform.Create("Headless");
        public DeviceIdiom Idiom => DeviceIdiom.Desktop;
        public DeviceType DeviceType => DeviceType.Physical;
    }
}
