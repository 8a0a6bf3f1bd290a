/*
 * Appends a timestamped crash entry with the source, the terminating flag and the exception text
 * to a daily log file under the MAUI app data directory. A lock serializes writers, and each entry
 * is flushed through to disk before returning. Any I/O failure on a candidate directory is
 * swallowed and the next candidate is tried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Payment.Diagnostics;

internal static class CrashLogWriter
{
    private static readonly object Sync = new();

    public static void Write(Exception? exception, string source, bool terminating)
    {
        string entry = $"{DateTimeOffset.Now:O} | Source={source} | Terminating={terminating}{Environment.NewLine}{exception?.ToString() ?? "No managed exception was supplied."}{Environment.NewLine}{Environment.NewLine}";

        lock (Sync)
        {
            foreach (string logDirectory in GetCandidatePaths())
            {
                try
                {
                    Directory.CreateDirectory(logDirectory);
                    string logPath = Path.Combine(logDirectory, $"crash-{DateTime.Now:yyyyMMdd}.log");
                    using FileStream stream = new(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite, 4096, FileOptions.WriteThrough);
                    using StreamWriter writer = new(stream, new UTF8Encoding(false), bufferSize: -1, leaveOpen: true);
                    writer.Write(entry);
                    writer.Flush();
                    // Also flushes the OS buffers, so the entry reaches the disk rather than
                    // staying in memory.
                    stream.Flush(flushToDisk: true);
                    // Stops at the first directory that accepts the entry.
                    return;
                }
                catch
                {
                }
            }
        }
    }

    private static IEnumerable<string> GetCandidatePaths()
    {
        yield return Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "Payment", "Logs", "Development");
    }
}
