// Stands in for the scanning server: runs ScanningServer until Ctrl+C or SIGTERM.
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Common.Configuration;

namespace ScanningService
{
    public static class Program
    {
        public static void Main()
        {
            var address = InterceptorConfiguration.ServiceAddress;
            var store = InterceptorConfiguration.ObjectStorePath;
            var stop = new ManualResetEventSlim();
            Action<PosixSignalContext> onSignal = context => { context.Cancel = true; stop.Set(); };
            using (var server = new ScanningServer(address, store))
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, onSignal))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, onSignal))
            {
                server.Start();
                Console.WriteLine("Scanning service listening on " + address + ", object store " + store);
                stop.Wait();
            }
        }
    }
}
