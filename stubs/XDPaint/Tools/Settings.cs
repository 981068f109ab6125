// Stand-in for the XDPaint package (XDPaint.Tools.Settings): package-wide settings.
using XDPaint.Utils;

namespace XDPaint.Tools
{
    /// <summary>Package-wide paint settings.</summary>
    public class Settings : SingletonScriptableObject<Settings>
    {
        /// <summary>Whether pen pressure scales the brush.</summary>
        public bool PressureEnabled = true;
    }
}
