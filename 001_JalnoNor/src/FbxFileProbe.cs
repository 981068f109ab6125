using System.IO;
using System.Text;

/// <summary>Reads what an FBX file says about itself: binary or text, version, size.</summary>
public static class FbxFileProbe
{
    const string BinaryMagic = "Kaydara FBX Binary  \0";

    /// <summary>
    /// True when the file starts as a binary FBX (version from the header) or a text one (version
    /// from its FBXVersion line). <paramref name="detail"/> describes what was found.
    /// </summary>
    public static bool Probe(string path, out bool isBinary, out int version, out long size, out string detail)
    {
        isBinary = false;
        version = 0;
        size = 0;
        if (!File.Exists(path))
        {
            detail = "file not found: " + path;
            return false;
        }
        size = new FileInfo(path).Length;
        var head = new byte[(int)System.Math.Min(size, 8192)];
        using (var stream = File.OpenRead(path))
        {
            stream.Read(head, 0, head.Length);
        }
        if (head.Length >= 27 && Encoding.ASCII.GetString(head, 0, BinaryMagic.Length) == BinaryMagic)
        {
            isBinary = true;
            version = System.BitConverter.ToInt32(head, 23);
            detail = "binary FBX " + version + ", " + size + " bytes";
            return true;
        }
        string text = Encoding.UTF8.GetString(head);
        int at = text.IndexOf("FBXVersion:");
        if (at >= 0)
        {
            string digits = "";
            for (int i = at + 11; i < text.Length && (char.IsWhiteSpace(text[i]) || char.IsDigit(text[i])); i++)
            {
                if (char.IsDigit(text[i])) digits += text[i];
            }
            int.TryParse(digits, out version);
            detail = "ASCII FBX " + version + ", " + size + " bytes";
            return true;
        }
        detail = "not an FBX file (" + size + " bytes)";
        return false;
    }
}
