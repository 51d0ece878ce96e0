// Plain stand-in of the service restarter program: it reports the process id it was asked to restart, on standard
// output and in SvcRestarter.log in its working folder.
using System;
using System.IO;

namespace SvcRestarter
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int index = Array.IndexOf(args, "-p");
            if (index < 0 || index + 1 >= args.Length || !int.TryParse(args[index + 1], out int pid))
            {
                Console.Error.WriteLine("usage: SvcRestarter -p <process id>");
                return 2;
            }
            string report = $"SvcRestarter: restart of the service process {pid} requested.";
            Console.WriteLine(report);
            File.AppendAllText("SvcRestarter.log", report + Environment.NewLine);
            return 0;
        }
    }
}
