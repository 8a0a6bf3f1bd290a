/*
 * Saves, reads, checks and deletes files that are addressed by string ids; both save overloads
 * return a string.
 */
namespace Valtetec.Kiosk.Application.Contracts;

public interface IFileStorage
{
    string GetPath(string fileId);
    Task<string> SaveAsync(Stream file);
    Task<string> SaveAsync(Stream file, string fileName);
    Task<Stream> GetAsync(string fileId);
    Task<bool> ExistsAsync(string fileId);
    Task DeleteAsync(string fileId);
}
