using System.Net;
using System.Net.Sockets;
using MediatR;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using TotalSolutionBackOffice;
using Valtetec.Kiosk.Application;
using Valtetec.Kiosk.Application.Contracts;
using Valtetec.Kiosk.Infrastructure;
using Valtetec.Kiosk.Logging.Extensions;

namespace Valtetec.Kiosk.Tests.Application;

/// <summary>
/// The app's registrations on a fresh database file in a temp folder, initialised as the splash
/// page does; the temp folder is handed in through IPathProvider and IFileStorage.
/// </summary>
public sealed class KioskHost : IAsyncDisposable
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("kiosk-app").FullName;
    public ServiceProvider Services { get; }
    public ISender Mediator => Services.GetRequiredService<ISender>();
    public IOptionService Options => Services.GetRequiredService<IOptionService>();
    public TempStorage Storage { get; }

    private KioskHost()
    {
        Storage = new TempStorage(Folder);
        var services = new ServiceCollection();
        services.AddSingleton<IPathProvider>(Storage).AddSingleton<IFileStorage>(Storage);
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
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return (new BackOfficeServer(port, user, password, Folder), $"http://127.0.0.1:{port}");
    }

    public async ValueTask DisposeAsync()
    {
        await Services.DisposeAsync();
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }

    /// <summary>
    /// Temp-folder paths and files; saved files get the id "images/&lt;name&gt;".
    /// </summary>
    public sealed class TempStorage(string folder) : IPathProvider, IFileStorage
    {
        public List<string> Saved { get; } = [];
        public List<string> Deleted { get; } = [];
        public string GetSafePath(string path) => Path.Combine(folder, path);
        public string GetPath(string fileId) => Path.Combine(folder, fileId);
        public Task<string> SaveAsync(Stream file) => SaveAsync(file, Guid.NewGuid().ToString("N"));
        public async Task<string> SaveAsync(Stream file, string fileName)
        {
            Directory.CreateDirectory(Path.Combine(folder, "images"));
            await using var target = System.IO.File.Create(GetPath("images/" + fileName));
            await file.CopyToAsync(target);
            Saved.Add(fileName);
            return "images/" + fileName;
        }
        public Task<Stream> GetAsync(string fileId) => Task.FromResult<Stream>(System.IO.File.OpenRead(GetPath(fileId)));
        public Task<bool> ExistsAsync(string fileId) => Task.FromResult(System.IO.File.Exists(GetPath(fileId)));
        public Task DeleteAsync(string fileId)
        {
            Deleted.Add(fileId);
            System.IO.File.Delete(GetPath(fileId));
            return Task.CompletedTask;
        }
    }
}
