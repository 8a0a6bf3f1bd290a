using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Valtetec.Kiosk.Common.Contracts.Enums;
using Valtetec.Kiosk.Common.MAUI.Toast;
using Valtetec.Kiosk.Common.MAUI.ViewModels;
using Valtetec.Kiosk.Common.Settings.MAUI.Views.Pages;
using Valtetec.Kiosk.Logging;

namespace Valtetec.Kiosk.Common.Settings.MAUI.ViewModels;

/// <summary>
/// The device log: entries of the chosen period and level, the details of one entry, and the
/// export of a period as one archive.
/// </summary>
public partial class LogListPageViewModel : BaseViewModel<LogListPage>
{
    private readonly ILogReader _logReader;
    private readonly IToastService _toastService;

    [ObservableProperty] public partial LogDurationsTypes Duration { get; set; } = LogDurationsTypes._3D;
    [ObservableProperty] public partial LogLevelTypes Level { get; set; } = LogLevelTypes.All;
    [ObservableProperty] public partial ObservableCollection<LogItem> Logs { get; set; } = [];
    [ObservableProperty] public partial bool IsLogDetailOpen { get; set; }
    [ObservableProperty] public partial LogItem? LogDetail { get; set; }
    [ObservableProperty] public partial bool IsExportOpen { get; set; }
    [ObservableProperty] public partial LogDurationsTypes ExportDuration { get; set; } = LogDurationsTypes._3D;

    public LogListPageViewModel(ILogReader logReader, IToastService toastService)
    {
        _logReader = logReader;
        _toastService = toastService;
    }

    protected override Task OnLoadedAsync()
    {
        LoadLogs();
        return Task.CompletedTask;
    }

    partial void OnDurationChanged(LogDurationsTypes value) => LoadLogs();

    partial void OnLevelChanged(LogLevelTypes value) => LoadLogs();

    /// <summary>
    /// Start of a period, counted back from now.
    /// </summary>
    internal static DateTime PeriodStartUtc(LogDurationsTypes duration, DateTime nowUtc) => duration switch
    {
        LogDurationsTypes._1W => nowUtc.AddDays(-7),
        LogDurationsTypes._1M => nowUtc.AddMonths(-1),
        _ => nowUtc.AddDays(-3)
    };

    private void LoadLogs()
    {
        // The level names follow Microsoft's LogLevel order; All reads every level.
        LogLevel? level = Level == LogLevelTypes.All ? null : (LogLevel)(int)Level;
        var records = _logReader.Read(PeriodStartUtc(Duration, DateTime.UtcNow), null, level);
        Logs = new(records.Select(x => new LogItem(x.Code, x.TimestampUtc.ToLocalTime(), x.Level, x.Message, x.Details)));
    }

    [RelayCommand]
    private void ShowLogDetails(LogItem item)
    {
        LogDetail = item;
        IsLogDetailOpen = true;
    }

    [RelayCommand]
    private void ExportLogs() => IsExportOpen = true;

    /// <summary>
    /// Writes the archive of the chosen period and tells where it is.
    /// </summary>
    [RelayCommand]
    private async Task DownloadLogsAsync()
    {
        var now = DateTime.UtcNow;
        var path = await Task.Run(() => _logReader.Export(PeriodStartUtc(ExportDuration, now), now));
        IsExportOpen = false;
        await _toastService.ShowSuccess(path);
    }
}
