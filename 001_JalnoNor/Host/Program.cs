using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JalnoNor.Host
{
    /// <summary>
    /// The start: plays the engine's part for the program (see README). Reads actions from the script file given
    /// as argument, else from stdin; exits non-zero when an error was logged or an action failed.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            var session = new HostSession();
            session.Start();
            IEnumerable<string> lines = args.Length > 0 ? File.ReadLines(args[0]) : ReadStdin();
            bool ok = session.Run(lines);
            Console.WriteLine("[Host] errors logged: " + Debug.ErrorCount + ", failed actions: " + session.FailedActions);
            return ok && Debug.ErrorCount == 0 ? 0 : 1;
        }

        private static IEnumerable<string> ReadStdin()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null) yield return line;
        }
    }
}
