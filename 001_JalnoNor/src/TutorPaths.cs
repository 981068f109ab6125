using System.IO;
using UnityEngine;

// -------------------------------------------------------------------------
//  TutorPaths
//
//  Where the Tutor's two files live, in one place, so no caller hard-codes
//  them.
//
//  tutor_corpus.json is a shipped, read-only asset under StreamingAssets.
//  .tutor_registry.json is the registry export TutorRegistryExport writes;
//  it goes to Application.persistentDataPath because StreamingAssets is
//  read-only in an installed player.
// -------------------------------------------------------------------------
public static class TutorPaths
{
    // The corpus filename under StreamingAssets - read-only at runtime.
    public const string CorpusFileName = "tutor_corpus.json";

    // The registry export filename under persistentDataPath. Writable dump,
    // not shipped.
    public const string RegistryExportFileName = ".tutor_registry.json";

    // StreamingAssets\tutor_corpus.json, read straight from disk.
    public static string CorpusFilePath()
    {
        return Path.Combine(Application.streamingAssetsPath, CorpusFileName);
    }

    // Whether the corpus file is on disk right now at all. Any error reads
    // as "not there".
    public static bool CorpusExists()
    {
        try
        {
            // Any exception, including one from resolving the StreamingAssets path, is reported as
            // the file being absent.
            return File.Exists(CorpusFilePath());
        }
        catch
        {
            return false;
        }
    }

    // .tutor_registry.json in persistentDataPath - where the registry export
    // goes.
    public static string RegistryExportFilePath()
    {
        // The filename starts with a dot.
        return Path.Combine(Application.persistentDataPath, RegistryExportFileName);
    }
}
