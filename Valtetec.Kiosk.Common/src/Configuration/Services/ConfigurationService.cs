/*
 * Stores configuration objects as indented JSON files in a folder under local application data,
 * which the constructor creates if it is absent. On load, a missing, unreadable or unparsable
 * file, or one holding JSON null, yields a default-constructed object instead. On save, the object
 * is serialized first and the file is written only when that text differs from what the file
 * already holds.
 */
using System.IO;
using Valtetec.Kiosk.Common.Configuration.Interfaces;
using System.Text.Json;
using System.Threading.Tasks;
using System;
using System.Text.Json.Serialization;

namespace Valtetec.Kiosk.Common.Configuration.Services;
public class ConfigurationService : IConfigurationService
{
    private readonly string _basePath;
    private readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    public ConfigurationService()
    {
        // Use Local Application Data for Kiosk configs to ensure permissions.
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _basePath = Path.Combine(localAppData, "ValtetecKioskConfig");

        if (!Directory.Exists(_basePath))
            Directory.CreateDirectory(_basePath);
    }

    /// <summary>
    /// A rooted fileName makes Path.Combine ignore _basePath entirely.
    /// </summary>
    private string GetPath(string fileName) => Path.Combine(_basePath, fileName);

    public async Task<T> LoadConfigAsync<T>(string fileName) where T : new()
    {
        var path = GetPath(fileName);
        if (!File.Exists(path)) return new T();

        try
        {
            var json = await File.ReadAllTextAsync(path);
            // A file containing the JSON literal null deserializes to null, hence the fallback.
            return JsonSerializer.Deserialize<T>(json, _jsonOptions) ?? new T();
        }
        catch
        {
            // In a Kiosk, a corrupted config shouldn't crash the app.
            // Return defaults so the business stays online.
            return new T();
        }
    }

    public async Task SaveConfigAsync<T>(string fileName, T newConfig)
    {
        var path = GetPath(fileName);
        var json = JsonSerializer.Serialize(newConfig, _jsonOptions);

        if (File.Exists(path))
        {
            string existingJson = await File.ReadAllTextAsync(path);
            // An equal object saved again matches exactly, but any formatting difference, such as
            // hand-edited whitespace, still causes a rewrite.
            if (String.Equals(existingJson, json, StringComparison.Ordinal))
                return;
        }

        await File.WriteAllTextAsync(path, json);
    }
}
