using UnityEngine;

/// <summary>The texture file format the user chose for exports, kept in the preferences.</summary>
public static class TextureExportFormatSetting
{
    const string Key = "smp.TextureExportFormat";

    public static TextureFileFormat Current()
    {
        int value = PlayerPrefs.GetInt(Key, (int)TextureFileFormat.Png);
        return System.Enum.IsDefined(typeof(TextureFileFormat), value) ? (TextureFileFormat)value : TextureFileFormat.Png;
    }

    public static void Set(TextureFileFormat format)
    {
        PlayerPrefs.SetInt(Key, (int)format);
        PlayerPrefs.Save();
    }
}
