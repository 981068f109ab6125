using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Keeps the image service API key, the prompt and the model name on this machine. The key lives in
/// a small file in the app's data folder, scrambled so it is not plain text in a backup; that is not
/// encryption. The prompt and the model name are plain preferences.
/// </summary>
public static class NanoBananaKeyStore
{
    public const string DefaultModel = "gemini-3.1-flash-image";
    public const string DefaultPrompt = "Upscale this surface patch and make it look photorealistic. Add fine, believable material " +
                                        "detail - grain, wear, small imperfections - and keep the colours it already has.";
    private const string KeyFileName = "nanobanana.key";
    private const string PromptPref = "NanoBananaPrompt";
    private const string ModelPref = "NanoBananaModel";
    private static readonly byte[] Pad = Encoding.UTF8.GetBytes("JalnoNor/NanoBanana/scramble");

    private static string KeyPath()
    {
        return Path.Combine(Application.persistentDataPath, KeyFileName);
    }

    public static bool HasApiKey()
    {
        return LoadApiKey().Length > 0;
    }

    /// <summary>The stored key, or "" when none is stored or the file cannot be read.</summary>
    public static string LoadApiKey()
    {
        try
        {
            string path = KeyPath();
            if (!File.Exists(path)) return "";
            byte[] b = Convert.FromBase64String(File.ReadAllText(path).Trim());
            for (int i = 0; i < b.Length; i++) b[i] ^= Pad[i % Pad.Length];
            return Encoding.UTF8.GetString(b).Trim();
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>Stores the key; an empty key removes the stored one. False with a reason when refused or not written.</summary>
    public static bool SaveApiKey(string key, out string error)
    {
        error = "";
        key = key != null ? key.Trim() : "";
        try
        {
            if (key.Length == 0)
            {
                if (File.Exists(KeyPath())) File.Delete(KeyPath());
                return true;
            }
            if (key.Length < 20 || key.IndexOfAny(new[] { ' ', '\t', '\r', '\n' }) >= 0)
            {
                error = "That does not look like an API key - a Google AI Studio key is one long word of about 39 characters.";
                return false;
            }
            byte[] b = Encoding.UTF8.GetBytes(key);
            for (int i = 0; i < b.Length; i++) b[i] ^= Pad[i % Pad.Length];
            Directory.CreateDirectory(Application.persistentDataPath);
            File.WriteAllText(KeyPath(), Convert.ToBase64String(b));
            return true;
        }
        catch (Exception e)
        {
            error = "JalnoNor could not write the key file. Details: " + e.Message;
            return false;
        }
    }

    /// <summary>The key with all but its first and last four characters hidden.</summary>
    public static string Mask(string key)
    {
        if (string.IsNullOrEmpty(key)) return "";
        if (key.Length <= 8) return new string('*', key.Length);
        return key.Substring(0, 4) + "..." + key.Substring(key.Length - 4);
    }

    public static string LoadPrompt()
    {
        return PlayerPrefs.GetString(PromptPref, DefaultPrompt);
    }

    public static bool SavePrompt(string prompt, out string error)
    {
        return SavePref(PromptPref, prompt ?? "", out error);
    }

    /// <summary>The model name; the default when none is saved.</summary>
    public static string LoadModel()
    {
        string m = PlayerPrefs.GetString(ModelPref, DefaultModel).Trim();
        return m.Length > 0 ? m : DefaultModel;
    }

    /// <summary>Saves the model name; an empty name goes back to the default.</summary>
    public static bool SaveModel(string model, out string error)
    {
        return SavePref(ModelPref, model != null ? model.Trim() : "", out error);
    }

    private static bool SavePref(string key, string value, out string error)
    {
        error = "";
        try
        {
            PlayerPrefs.SetString(key, value);
            PlayerPrefs.Save();
            return true;
        }
        catch (Exception e)
        {
            error = "JalnoNor could not save this. Details: " + e.Message;
            return false;
        }
    }
}
