using System.Collections.Generic;
using System.IO;

/// <summary>
/// Where a model's texture reference should be loaded from.
///
/// Resolution order, because the model's own declaration is what exists:
///   1. RelativePath - the path the model files under, preserving subfolders.
///   2. AbsolutePath - the path on the machine that exported the model.
///   3. Embedded     - the bytes inside the model file.
///   4. UniqueSearch - a file of the same LEAF name, but only when exactly one such file
///                     exists under the model's folder. A second model beside it makes
///                     this Ambiguous rather than a confident wrong texture.
///   5. NotFound     - nothing matched.
/// </summary>
public struct ModelTextureResolution
{
    /// <summary>
    /// Resolve starts every result at NotFound and only overwrites it on success.
    /// </summary>
    public ModelTextureRule Rule;

    /// <summary>Full path to read. Null when the texture should come from the model file.</summary>
    public string Path;

    public string OriginalReference;

    /// <summary>Only populated when more than one file shares the name - the files that were all equally plausible.</summary>
    public List<string> Candidates;

    /// <summary>
    /// True only for RelativePath, AbsolutePath and UniqueSearch; Embedded, Ambiguous and NotFound
    /// leave Path null.
    /// </summary>
    public bool HasPath
    {
        get
        {
            return !string.IsNullOrEmpty(Path);
        }
    }

    public bool UseEmbedded
    {
        get
        {
            return Rule == ModelTextureRule.Embedded;
        }
    }

    public string Describe()
    {
        string reference = string.IsNullOrEmpty(OriginalReference) ? "(unnamed)" : OriginalReference;

        if (Rule == ModelTextureRule.Embedded)
        {
            return reference + " -> embedded in the model file";
        }

        if (Rule == ModelTextureRule.Ambiguous)
        {
            int count = Candidates == null ? 0 : Candidates.Count;
            return reference + " -> REFUSED, " + count + " files share this name";
        }

        if (Rule == ModelTextureRule.NotFound)
        {
            return reference + " -> not found";
        }

        // Only the path-carrying rules reach this line.
        return reference + " -> " + Path + "  [" + Rule + "]";
    }
}

public static class ModelTexturePathResolver
{
    /// <summary>
    /// Resolves one texture reference to a real file.
    ///
    /// modelDirectory is the folder that holds the model. The reference is trusted for its
    /// subfolder part ("textures/wood.jpg" -> modelDirectory + that).
    ///
    /// hasEmbeddedData is passed in rather than read from TextureLoadingContext so the rule
    /// does not depend on one.
    /// </summary>
    public static ModelTextureResolution Resolve(
        string reference, string modelDirectory, bool hasEmbeddedData, bool acceptAmbiguousMatch)
    {
        ModelTextureResolution result = new ModelTextureResolution();
        result.Rule = ModelTextureRule.NotFound;
        result.Path = null;
        result.OriginalReference = reference;
        result.Candidates = null;

        // Checked once. A missing folder skips both the relative tries and the leaf search.
        bool haveDirectory = !string.IsNullOrEmpty(modelDirectory) && Directory.Exists(modelDirectory);

        if (string.IsNullOrEmpty(reference))
        {
            // The model named no file at all; if it carries bytes for this texture, those
            // are the ones to keep.
            if (hasEmbeddedData)
            {
                result.Rule = ModelTextureRule.Embedded;
            }

            return result;
        }

        string[] parts = SplitReference(reference);

        if (haveDirectory && parts.Length > 0)
        {
            // Try the reference with the longest subfolder prefix first, then progressively
            // fewer leading folders. Models are frequently exported with a full author path
            // ("D:\work\proj\tex\wood.jpg") whose only usable suffix is the last segment.
            for (int start = 0; start < parts.Length; start++)
            {
                // For "D:\work\proj\tex\wood.jpg" the parts are work, proj, tex, wood.jpg. The
                // tries are "work/proj/tex/wood.jpg", then "proj/tex/wood.jpg", then
                // "tex/wood.jpg", then "wood.jpg".
                string candidateRelative = string.Join("/", parts, start, parts.Length - start);
                string candidate = Path.Combine(modelDirectory, candidateRelative);
                if (File.Exists(candidate))
                {
                    result.Rule = ModelTextureRule.RelativePath;
                    result.Path = Path.GetFullPath(candidate);
                    return result;
                }
            }
        }

        // Tried after the folder search, so a copy beside the model wins over the file at the
        // exporter's original location.
        if (IsRooted(reference))
        {
            string rooted = reference.Replace('\\', '/');
            if (File.Exists(rooted))
            {
                result.Rule = ModelTextureRule.AbsolutePath;
                result.Path = Path.GetFullPath(rooted);
                return result;
            }
        }

        // Embedded bytes win over the leaf search, so a model that carries its texture never picks
        // up a same-named file from another folder.
        if (hasEmbeddedData)
        {
            result.Rule = ModelTextureRule.Embedded;
            return result;
        }

        if (haveDirectory && parts.Length > 0)
        {
            string leaf = parts[parts.Length - 1];
            List<string> matches = FindByLeafName(modelDirectory, leaf);

            if (matches.Count == 1)
            {
                result.Rule = ModelTextureRule.UniqueSearch;
                result.Path = Path.GetFullPath(matches[0]);
                return result;
            }

            if (matches.Count > 1)
            {
                // Set in both branches, so an accepted ambiguous match still reports every
                // candidate. matches[0] is whatever Directory.GetFiles listed first.
                result.Candidates = matches;

                if (acceptAmbiguousMatch)
                {
                    result.Rule = ModelTextureRule.UniqueSearch;
                    result.Path = Path.GetFullPath(matches[0]);
                    return result;
                }

                result.Rule = ModelTextureRule.Ambiguous;
                return result;
            }
        }

        // NotFound when the folder is missing or no file has the leaf name.
        return result;
    }

    /// <summary>
    /// Splits a texture reference into its relative parts.
    ///
    /// Windows separators are accepted even on macOS/Linux because models are routinely
    /// exported on Windows and the reference is passed through unchanged. "." and ".." are
    /// dropped so a crafted reference cannot climb out of the model's folder.
    /// </summary>
    public static string[] SplitReference(string reference)
    {
        if (string.IsNullOrEmpty(reference))
        {
            return new string[0];
        }

        string normalized = reference.Replace('\\', '/');
        string[] raw = normalized.Split('/');
        List<string> parts = new List<string>(raw.Length);
        for (int i = 0; i < raw.Length; i++)
        {
            // Trimmed, so " wood.jpg" and "wood.jpg" resolve alike.
            string segment = raw[i].Trim();
            if (segment.Length == 0 || segment == "." || segment == "..")
            {
                continue;
            }

            // A leading drive letter ("C:") is not a folder.
            if (i == 0 && segment.Length == 2 && segment[1] == ':')
            {
                continue;
            }

            parts.Add(segment);
        }

        return parts.ToArray();
    }

    /// <summary>True when the reference is an absolute path.</summary>
    public static bool IsRooted(string reference)
    {
        if (string.IsNullOrEmpty(reference))
        {
            return false;
        }

        string normalized = reference.Replace('\\', '/');

        if (normalized.StartsWith("//"))
        {
            return true;
        }

        if (normalized.StartsWith("/"))
        {
            return true;
        }

        // Any second character of ':' counts as rooted, including "C:tex.png".
        if (normalized.Length >= 2 && normalized[1] == ':')
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Every file under modelDirectory, including subfolders, whose name matches leafName.
    /// </summary>
    public static List<string> FindByLeafName(string modelDirectory, string leafName)
    {
        List<string> matches = new List<string>();

        if (string.IsNullOrEmpty(leafName))
        {
            return matches;
        }

        if (string.IsNullOrEmpty(modelDirectory))
        {
            return matches;
        }

        if (!Directory.Exists(modelDirectory))
        {
            return matches;
        }

        try
        {
            // An IO or access error leaves the list empty, so the texture falls through to
            // NotFound rather than Ambiguous.
            string[] files = Directory.GetFiles(modelDirectory, leafName, SearchOption.AllDirectories);
            for (int i = 0; i < files.Length; i++)
            {
                matches.Add(files[i]);
            }
        }
        catch (IOException)
        {
        }
        catch (System.UnauthorizedAccessException)
        {
        }

        return matches;
    }
}
