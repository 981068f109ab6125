using System;
using System.IO;
using System.Threading;
using UnityEngine;

/// <summary>
/// Runs a file operation again after a short wait when it fails with an IOException or an
/// access error: virus scanners, sync clients and indexers often hold a freshly written file
/// for a moment. The last failure is rethrown.
/// </summary>
public static class FileOpRetry
{
    public const int Attempts = 4;
    public const int DelayMs = 150;

    /// <param name="what">What the operation does, for the log ("replace project file").</param>
    public static void Run(Action op, string what)
    {
        for (int attempt = 1; ; attempt++)
        {
            try
            {
                op();
                return;
            }
            catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException) && attempt < Attempts)
            {
                Debug.LogWarning("[FileOpRetry] Could not " + what + " (attempt " + attempt + "): " + e.Message + " Retrying.");
                // The wait grows with each attempt: 150, 300, 450 ms.
                Thread.Sleep(DelayMs * attempt);
            }
        }
    }
}
