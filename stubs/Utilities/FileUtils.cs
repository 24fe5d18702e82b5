// Stand-in for the maker's Utilities library (not available): file helpers.
using System.IO;

namespace Utilities
{
    public static class FileUtils
    {
        public static System.Threading.Tasks.Task DeleteFileAsync(string path) => System.Threading.Tasks.Task.Run(() => File.Delete(path));

        /// <summary>The path itself when free, else the first of "name (2).ext", "name (3).ext", ...</summary>
        public static string NextAvailableFilename(string path)
        {
            if (!File.Exists(path)) return path;
            var folder = Path.GetDirectoryName(path);
            var name = Path.GetFileNameWithoutExtension(path);
            var extension = Path.GetExtension(path);
            for (var i = 2; ; i++)
            {
                var next = Path.Combine(folder, $"{name} ({i}){extension}");
                if (!File.Exists(next)) return next;
            }
        }
    }
}
