using System.Net;
using System.Net.Sockets;
using MediatR;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using TotalSolutionBackOffice;
using Valtetec.Kiosk.Application;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Common.MAUI.FileService;
using Valtetec.Kiosk.Infrastructure;
using Valtetec.Kiosk.Logging.Extensions;

namespace Valtetec.Kiosk.Tests.Application;

/// <summary>
/// The app's registrations on a fresh database file in a temp folder, initialised as the splash
/// page does; the temp folder is handed in through IPathProvider, files are kept by Valtetec.Kiosk.Common.MAUI's storage.
/// </summary>
public sealed class KioskHost : IAsyncDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("kiosk-app").FullName;
    public ServiceProvider Services { get; }
    public ISender Mediator => Services.GetRequiredService<ISender>();
    public IOptionService Options => Services.GetRequiredService<IOptionService>();
    public IFileStorage Storage => Services.GetRequiredService<IFileStorage>();

    private KioskHost()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IPathProvider>(new TempFolder(Folder)).AddSingleton<IFileStorage, LocalFileStorage>();
        services.RegisterInfrastructureServices();
        services.RegisterApplicationServices();
        services.AddValtetecLogging(Folder);
        Services = services.BuildServiceProvider();
    }

    public static async Task<KioskHost> StartAsync()
    {
        var host = new KioskHost();
        await host.Services.GetRequiredService<IDbContextInitializer>().InitializeAsync();
        await host.Options.ReloadAsync();
        return host;
    }

    /// <summary>
    /// Starts the back-office stand-in on a free port; returns it and its base address.
    /// </summary>
    public (BackOfficeServer Server, string Url) StartBackOffice(string user = "kiosk", string password = "secret")
    {
        var port = FreePort();
        return (new BackOfficeServer(port, user, password, Folder), $"http://127.0.0.1:{port}");
    }

    /// <summary>
    /// A loopback port that nothing listens on.
    /// </summary>
    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }

    /// <summary>
    /// Paths under the temp folder; the files themselves go through Valtetec.Kiosk.Common.MAUI's LocalFileStorage.
    /// </summary>
    public sealed class TempFolder(string folder) : IPathProvider
    {
        public string GetSafePath(string path) => Path.Combine(folder, path);
    }
}
