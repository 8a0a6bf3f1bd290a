/*
 * Covers configuration persistence and a few small utilities. It saves and reloads a JSON config
 * under a redirected data directory, falls back to defaults on a corrupt file, pings hosts, and
 * formats Persian dates.
 */
using IxriVia.Extensions;
using Valtetec.Kiosk.Common.Configuration.Services;
using Valtetec.Kiosk.Common.Utilities;

namespace Valtetec.Kiosk.Tests.Core;

public class ConfigurationServiceTests : IDisposable
{
    /// <summary>
    /// The old XDG_DATA_HOME value is captured here, and the constructor points the variable at a
    /// fresh temp folder so the service's files land there. xUnit builds a new instance per test,
    /// so each test gets its own folder.
    /// </summary>
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly string _root = Directory.CreateTempSubdirectory("kiosk-config").FullName;

    public ConfigurationServiceTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);

    public void Dispose()
    {
        // Restores the process-wide variable before deleting the folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
        Directory.Delete(_root, true);
    }

    public class Sample
    {
        public string Name { get; set; } = "default";
        public int Port { get; set; } = 1197;
    }

    [Fact]
    public async Task Saved_config_loads_back()
    {
        var service = new ConfigurationService();
        await service.SaveConfigAsync("sample.json", new Sample { Name = "kiosk-1", Port = 8080 });

        // A second instance does the load, so the values must come from the file, not from memory.
        var loaded = await new ConfigurationService().LoadConfigAsync<Sample>("sample.json");

        Assert.Equal("kiosk-1", loaded.Name);
        Assert.Equal(8080, loaded.Port);
        Assert.True(File.Exists(Path.Combine(_root, "ValtetecKioskConfig", "sample.json")));
    }

    [Fact]
    public async Task Corrupt_file_falls_back_to_defaults()
    {
        // The service is created before the write because the test relies on it having made the
        // ValtetecKioskConfig folder. The fresh temp root has no such folder, so the write would
        // fail without it.
        var service = new ConfigurationService();
        await File.WriteAllTextAsync(Path.Combine(_root, "ValtetecKioskConfig", "sample.json"), "{ not json");

        var loaded = await service.LoadConfigAsync<Sample>("sample.json");

        // The expected values are Sample's own initialisers, so the fallback is a newly
        // constructed Sample.
        Assert.Equal("default", loaded.Name);
        Assert.Equal(1197, loaded.Port);
    }
}

public class CoreLibrariesTests
{
    [Fact]
    public async Task Ping_of_loopback_succeeds_and_of_empty_address_fails()
    {
        Assert.True(await NetworkHelper.PingHostAsync("127.0.0.1"));
        Assert.False(await NetworkHelper.PingHostAsync(""));
    }

    [Fact]
    public void Persian_date_of_nowruz_1404()
    {
        Assert.Equal("1404/01/01", new DateTime(2025, 3, 21).ToPersianDate());
        // The two dates straddle the start of the Persian year. The earlier one is day 30 of month
        // 12, a day only a leap year has. Output is zero-padded as yyyy/MM/dd.
        Assert.Equal("1403/12/30", new DateTime(2025, 3, 20).ToPersianDate());
    }
}
