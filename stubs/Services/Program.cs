// Stand-in for the web services the program calls: starts ServiceServer on 127.0.0.1 at the port given.
using System;
using System.IO;
using System.Threading;

namespace JalnoNor.Services
{
    /// <summary>Entry point: <c>Services PORT FILES_DIR REPORTS_DIR</c>; runs until the process is stopped.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 3 || !int.TryParse(args[0], out port) || port <= 0 || port > 65535)
            {
                Console.Error.WriteLine("usage: Services PORT FILES_DIR REPORTS_DIR");
                return 2;
            }
            using (var server = new ServiceServer(port, Path.GetFullPath(args[1]), Path.GetFullPath(args[2])))
            {
                Console.WriteLine("[Services] listening on http://127.0.0.1:" + port + "/ files " + server.FilesRoot
                    + " reports " + server.ReportsRoot);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
