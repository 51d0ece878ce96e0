// Plain stand-in of the service restarter program: it reports the process id it was asked to restart.
using System;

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
            Console.WriteLine($"SvcRestarter: restart of the service process {pid} requested.");
            return 0;
        }
    }
}
