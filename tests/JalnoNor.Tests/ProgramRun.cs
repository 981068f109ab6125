using System;
using System.IO;
using JalnoNor.Host;
using UnityEngine;

namespace JalnoNor.Tests
{
    /// <summary>
    /// Starts the program the way the host does (a fresh scene, settings in a temp folder) and ends it on Dispose.
    /// </summary>
    public sealed class ProgramRun : IDisposable
    {
        public readonly HostSession Session = new HostSession { Output = TextWriter.Null };
        public readonly string DataPath = Path.Combine(Path.GetTempPath(), "jalnonor-test-" + Guid.NewGuid().ToString("N"));

        public ProgramRun()
        {
            Environment.SetEnvironmentVariable("UNITY_PERSISTENT_DATA_PATH", DataPath);
            EngineLoop.Reset();
            Session.Start();
        }

        /// <summary>Runs host actions (click, set, key, pick, drop, frames, dump); false when one failed.</summary>
        public bool Do(params string[] actions)
        {
            return Session.Run(actions);
        }

        /// <summary>The first component of type T in the running program.</summary>
        public static T Find<T>() where T : UnityEngine.Object
        {
            return UnityEngine.Object.FindObjectOfType<T>(true);
        }

        public void Dispose()
        {
            EngineLoop.Reset();
            try { Directory.Delete(DataPath, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
