using System.Collections.Generic;
using UnityEngine.Networking;

/// <summary>
/// One online material source: builds the requests for its catalogue and, where the catalogue
/// does not list the downloads, for one material's files, and reads the answers into OnlineAssets.
/// </summary>
public interface IOnlineProvider
{
    /// <summary>The name shown to the user and stored on each asset as its provider.</summary>
    string Name { get; }

    /// <summary>True when the catalogue leaves the offers empty and BuildFilesRequest must fill them.</summary>
    bool NeedsFileLookup { get; }

    UnityWebRequest BuildCatalogRequest();

    UnityWebRequest BuildFilesRequest(OnlineAsset asset);

    /// <summary>The catalogue's assets, or null with error set when the answer could not be read.</summary>
    List<OnlineAsset> ParseCatalog(string json, out string error);

    /// <summary>Fills asset.offers from the file list; false with error set when nothing usable was found.</summary>
    bool ParseFiles(OnlineAsset asset, string json, out string error);
}
