/*
 * Resolves a relative path against MAUI's app data directory using Path.Combine.
 */
using Valtetec.Kiosk.Application.Contracts;

namespace Valtetec.Kiosk.Common.MAUI.FileService
{
    internal class PathProvider : IPathProvider
    {
        public string GetSafePath(string path)
        {
            return Path.Combine(FileSystem.AppDataDirectory, path);
        }
    }
}
