using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// The one way the online material library and the tutor go to the network: GET requests with the
/// tool's user agent, and failures put into words a user can act on.
/// </summary>
public static class OnlineHttp
{
    /// <summary>A GET with a download buffer, the user agent and a timeout in seconds.</summary>
    public static UnityWebRequest Get(string url, int timeoutSeconds = 30)
    {
        UnityWebRequest req = UnityWebRequest.Get(url);
        req.SetRequestHeader("User-Agent", UserAgent());
        req.timeout = timeoutSeconds;
        return req;
    }

    public static string UserAgent()
    {
        return "JalnoNor/" + Application.version;
    }

    /// <summary>True unless the request finished with a success answer.</summary>
    public static bool Failed(UnityWebRequest req)
    {
        return req == null || req.result != UnityWebRequest.Result.Success;
    }

    /// <summary>What went wrong talking to this source, in plain words.</summary>
    public static string Describe(UnityWebRequest req, string source)
    {
        if (req == null) return "JalnoNor could not reach " + source + ".";
        switch (req.result)
        {
            case UnityWebRequest.Result.ConnectionError:
                return "JalnoNor could not reach " + source + ". Check the internet connection and try again.\n\nDetails: " + req.error;
            case UnityWebRequest.Result.ProtocolError:
                if (req.responseCode == 404) return source + " does not have that file any more (404).";
                if (req.responseCode == 429) return source + " asked JalnoNor to slow down (429). Wait a minute and try again.";
                if (req.responseCode >= 500) return source + " is having trouble right now (" + req.responseCode + "). Try again later.";
                return source + " refused the request (" + req.responseCode + ").\n\nDetails: " + req.error;
            case UnityWebRequest.Result.DataProcessingError:
                return "JalnoNor could not read what " + source + " sent back.\n\nDetails: " + req.error;
        }
        return "The request to " + source + " did not finish.";
    }

    /// <summary>The message for a map that downloaded but could not be turned into a picture.</summary>
    public static string DecodeFailure(string mapName, string detail)
    {
        return "JalnoNor downloaded the " + mapName + " map but could not read it as a picture."
            + (string.IsNullOrEmpty(detail) ? "" : "\n\nDetails: " + detail);
    }
}
