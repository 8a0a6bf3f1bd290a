/*
 * Stores files under the app data directory in an images folder. Each file is identified by a
 * relative id such as images/<name>, which callers pass back to check, read or delete it.
 */
using Valtetec.Kiosk.Application.Contracts;

namespace Valtetec.Kiosk.Common.MAUI.FileService
{
    public class LocalFileStorage : IFileStorage
    {
        private readonly IPathProvider _pathProvider;

        public LocalFileStorage(IPathProvider pathProvider)
        {
            _pathProvider = pathProvider;
        }

        /// <summary>
        /// Names the file with a new GUID and no extension.
        /// </summary>
        public Task<string> SaveAsync(Stream file)
        {
            var fileName = Guid.NewGuid().ToString();
            return SaveAsync(file, fileName);
        }

        public Task<bool> ExistsAsync(string fileId)
        {
            var fullPath = _pathProvider.GetSafePath(fileId);
            return Task.FromResult(File.Exists(fullPath));
        }

        public Task DeleteAsync(string fileId)
        {
            var fullPath = _pathProvider.GetSafePath(fileId);
            // Deleting a missing file does nothing.
            if (File.Exists(fullPath))
                File.Delete(fullPath);
            return Task.CompletedTask;
        }

        public Task<Stream> GetAsync(string fileId)
        {
            var path = GetPath(fileId);
            if (path == null)
                return Task.FromResult<Stream>(null);
            // Returns an open read stream that the caller must dispose, or null when the file is
            // missing.
            return Task.FromResult<Stream>(File.OpenRead(path));
        }

        public async Task<string> SaveAsync(Stream file, string fileName)
        {
            string fileId = "images/" + fileName;
            var fullPath = _pathProvider.GetSafePath(fileId);
            var directory = Path.GetDirectoryName(fullPath);
            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);
            using FileStream fs = File.Create(fullPath);
            // File.Create overwrites an existing file of the same name; the input stream is copied
            // from its current position and is not disposed here.
            await file.CopyToAsync(fs);
            return fileId;
        }

        public string GetPath(string fileId)
        {
            var path = _pathProvider.GetSafePath(fileId);
            if (!File.Exists(path))
                return null;
            return path;
        }
    }
}
