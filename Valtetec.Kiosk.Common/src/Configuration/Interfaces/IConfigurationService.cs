namespace Valtetec.Kiosk.Common.Configuration.Interfaces;

/// <summary>
/// Implementations resolve the file name against their own storage folder rather than the working
/// directory.
/// </summary>
public interface IConfigurationService
{
    /// <summary>
    /// Loads a strongly-typed configuration object from the specified JSON file.
    /// </summary>
    Task<T> LoadConfigAsync<T>(string fileName) where T : new();

    /// <summary>
    /// Saves a strongly-typed configuration object to the specified JSON file.
    /// </summary>
    Task SaveConfigAsync<T>(string fileName, T config);
}
