using System.IO;

namespace TriLibExporter.Objects
{
    /// <summary>Path helpers of the exporter.</summary>
    public static class FileUtil
    {
        /// <summary>Forward slashes only and no doubled separators, e.g. "C:\a\\b.png" gives "C:/a/b.png".</summary>
        public static string SanitizePath(string path)
        {
            if (string.IsNullOrEmpty(path)) return path;
            path = path.Replace('\\', '/');
            bool unc = path.StartsWith("//");
            while (path.Contains("//")) path = path.Replace("//", "/");
            return unc ? "/" + path : path;
        }

        /// <summary>The extension in lower case, without the dot unless <paramref name="includeDot"/>.</summary>
        public static string GetFileExtension(string path, bool includeDot = true)
        {
            string ext = Path.GetExtension(path ?? "").ToLowerInvariant();
            return includeDot ? ext : ext.TrimStart('.');
        }
    }
}
