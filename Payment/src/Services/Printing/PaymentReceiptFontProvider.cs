/*
 * Resolves a file path to a TrueType font for receipt printing, extracting it from the assembly's
 * embedded resources into the app data directory when needed. A cached path is reused while that
 * file still exists. Otherwise a copy already on disk is picked up, and only as a last resort is a
 * resource copied out.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Maui.Storage;

namespace Payment.Services.Printing;

public sealed class PaymentReceiptFontProvider
{
    private const string PreferredFontFileName = "IRANSansFaNumMedium.ttf";
    private string? _cachedFontPath;

    public async Task<string> GetReceiptFontPathAsync()
    {
        // The cache is checked against the disk, so a deleted font file is extracted again instead
        // of a stale path being returned.
        if (!string.IsNullOrWhiteSpace(_cachedFontPath) && File.Exists(_cachedFontPath))
        {
            return _cachedFontPath;
        }

        var targetPath = Path.Combine(FileSystem.AppDataDirectory, PreferredFontFileName);
        if (File.Exists(targetPath))
        {
            _cachedFontPath = targetPath;
            return targetPath;
        }

        var assembly = Assembly.GetExecutingAssembly();
        // A resource ending in the preferred file name wins; failing that, the first resource with
        // any .ttf suffix is taken, yet it is still written under the preferred name.
        var resourceName = assembly
                               .GetManifestResourceNames()
                               .FirstOrDefault(name => name.EndsWith(".IRANSansFaNumMedium.ttf", StringComparison.OrdinalIgnoreCase))
                           ?? assembly
                               .GetManifestResourceNames()
                               .FirstOrDefault(name => name.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase));

        if (resourceName is null)
        {
            throw new FileNotFoundException("No embedded TTF font was found for receipt printing.");
        }

        await using var source = assembly.GetManifestResourceStream(resourceName)
                                 ?? throw new FileNotFoundException($"Font resource could not be opened: {resourceName}");
        // File.Create overwrites any partial temporary file, which replaces the target only after the copy finishes;
        // the cache is set only after that.
        var tempPath = targetPath + ".tmp";
        await using (var target = File.Create(tempPath))
        {
            await source.CopyToAsync(target);
        }
        File.Move(tempPath, targetPath, true);

        _cachedFontPath = targetPath;
        return targetPath;
    }
}
