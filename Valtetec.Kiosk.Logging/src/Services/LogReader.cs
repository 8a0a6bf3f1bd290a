/*
 * Reads compact-JSON log files from one folder, picking them by the date in each file name, and
 * either returns their entries as records or packs the chosen files into a zip. Files picks the
 * day files for a period and takes each file's stream name from its name. Read and Export both
 * build on Files. Read keeps only events inside the exact UTC period and, if given, of one level,
 * and sorts the result newest first. Files are opened with full sharing so a sink that is still
 * writing to them is not blocked.
 */
using System.Globalization;
using System.IO.Compression;
using Microsoft.Extensions.Logging;
using Serilog.Events;
using Serilog.Formatting.Compact.Reader;

namespace Valtetec.Kiosk.Logging.Services;

/// <summary>
/// Reads the daily compact-JSON files ("Stream-yyyyMMdd.clef") that the file sinks write.
/// </summary>
internal sealed class LogReader(string folder) : ILogReader
{
    /// <summary>
    /// Properties left out of the details text.
    /// </summary>
    private static readonly HashSet<string> Plain = [LoggerService.StreamProperty, "SourceContext"];

    /// <summary>
    /// Day files that may hold entries of the period (a day either side for time zones).
    /// </summary>
    private IEnumerable<(string Path, string Stream)> Files(DateTime fromUtc, DateTime toUtc)
    {
        if (!Directory.Exists(folder))
            yield break;
        foreach (var path in Directory.GetFiles(folder, "*.clef"))
        {
            var name = Path.GetFileNameWithoutExtension(path);
            // The last dash splits the name, so a stream name that has dashes keeps them:
            // "A-B-yyyyMMdd" gives stream "A-B". Names with no dash, or with no valid date after
            // it, are skipped.
            var dash = name.LastIndexOf('-');
            if (dash < 0 || !DateTime.TryParseExact(name[(dash + 1)..], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                continue;
            // A period from 10:00 on day D to 12:00 on day D+2 admits the files of D-1 through
            // D+3. The exact bounds are applied per event in Read.
            if (day >= fromUtc.Date.AddDays(-1) && day <= toUtc.Date.AddDays(1))
                yield return (path, name[..dash]);
        }
    }

    /// <summary>
    /// ReadWrite and Delete sharing let the sink keep appending to the file, or roll or delete it,
    /// while it is being read.
    /// </summary>
    private static FileStream Open(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);

    public IReadOnlyList<LogRecord> Read(DateTime fromUtc, DateTime? toUtc = null, LogLevel? level = null)
    {
        // With no end given, the period runs to a day past now, so tomorrow's file is admitted
        // too.
        var to = toUtc ?? DateTime.UtcNow.AddDays(1);
        var records = new List<LogRecord>();
        foreach (var (path, stream) in Files(fromUtc, to))
        {
            using var reader = new LogEventReader(new StreamReader(Open(path)));
            while (reader.TryRead(out var e))
            {
                var time = e.Timestamp.UtcDateTime;
                // Both bounds are inclusive. The level cast relies on LogEventLevel and LogLevel
                // numbering their six levels alike, from Verbose/Trace as 0 to Fatal/Critical as
                // 5.
                if (time < fromUtc || time > to || (level != null && (LogLevel)e.Level != level))
                    continue;
                records.Add(new LogRecord(time, (LogLevel)e.Level, stream, e.RenderMessage(), Details(e)));
            }
        }
        // Files come in directory order, so sorting is done once over all records.
        return records.OrderByDescending(x => x.TimestampUtc).ToList();
    }

    private static string? Details(LogEvent e)
    {
        // Each remaining property becomes a "Key: value" line, with the value rendered by its
        // ToString.
        var lines = e.Properties.Where(p => !Plain.Contains(p.Key)).Select(p => $"{p.Key}: {p.Value}").ToList();
        if (e.Exception != null)
            lines.Add(e.Exception.ToString());
        // Null, rather than an empty string, when there is no property or exception to show.
        return lines.Count == 0 ? null : string.Join(Environment.NewLine, lines);
    }

    public string Export(DateTime fromUtc, DateTime toUtc)
    {
        var exports = Path.Combine(folder, "Exports");
        Directory.CreateDirectory(exports);
        // The name holds only the two dates, so a later export of the same days replaces the
        // earlier zip.
        var zipPath = Path.Combine(exports, $"logs-{fromUtc:yyyyMMdd}-{toUtc:yyyyMMdd}.zip");
        File.Delete(zipPath);
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        foreach (var (path, _) in Files(fromUtc, toUtc))
        {
            using var source = Open(path);
            // Each entry is named by the file name alone, with no folder.
            using var target = zip.CreateEntry(Path.GetFileName(path)).Open();
            source.CopyTo(target);
        }
        return zipPath;
    }
}
