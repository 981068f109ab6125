/*
 * Keeps one string key per claimed (submesh, channel) pair in a set: Claim adds, IsClaimed tests,
 * Clear empties, and claiming the same pair twice leaves one entry.
 */
using System.Collections.Generic;
using JalnoNor.PBR;
using UnityEngine;

// Restore bookkeeping: which non-colour channel stacks a project rebuilt, keyed by (submesh, channel).
public class ChannelRestoreClaims : MonoBehaviour
{
    readonly HashSet<string> claims = new HashSet<string>();

    public bool HasAny
    {
        get { return claims.Count > 0; }
    }

    public int Count
    {
        get { return claims.Count; }
    }

    public void Clear()
    {
        claims.Clear();
    }

    public void Claim(int submesh, PaintChannel ch)
    {
        claims.Add(Key(submesh, ch));
    }

    public bool IsClaimed(int submesh, PaintChannel ch)
    {
        return claims.Contains(Key(submesh, ch));
    }

    /// <summary>
    /// Joins the submesh number and the channel token with '|', so submesh 2 gives "2|" followed by
    /// the token.
    /// </summary>
    static string Key(int submesh, PaintChannel ch)
    {
        return submesh + "|" + ChannelLayerManager.ChannelToken(ch);
    }
}
