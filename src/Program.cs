using System;
using System.Threading;

namespace SEEDNSSrServerImpl
{
    /// <summary>
    /// Runs the service as a service host would: start, wait for Ctrl+C, stop.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var server = new SRSServerMain();
            var stopRequested = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopRequested.Set();
            };

            server.Start();
            stopRequested.WaitOne();
            server.Stop();
        }
    }
}
