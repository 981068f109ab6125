using System;

namespace JalnoNor.Host
{
    /// <summary>
    /// The start: plays the engine's part for the program (see README).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("[Host] JalnoNor host started");
            return 0;
        }
    }
}
