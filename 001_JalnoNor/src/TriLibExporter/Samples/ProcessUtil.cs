using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace TriLibExporter.Samples
{
    /// <summary>Shows an exported file in the system's file browser.</summary>
    public static class ProcessUtil
    {
        /// <summary>Opens the folder holding <paramref name="path"/> (selecting the file where the browser can).</summary>
        public static void RevealFile(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            string full = Path.GetFullPath(path);
            try
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) Process.Start("explorer.exe", "/select,\"" + full + "\"");
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)) Process.Start("open", "-R \"" + full + "\"");
                else Process.Start(new ProcessStartInfo("xdg-open", "\"" + Path.GetDirectoryName(full) + "\"") { UseShellExecute = false });
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogWarning("[ProcessUtil] Could not reveal " + full + ": " + e.Message);
            }
        }
    }
}
