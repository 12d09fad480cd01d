// Stands in for Topshelf's HostFactory. Topshelf isn't available here, so this small stand-in
// runs the service in the console until Ctrl+C (SIGINT) or SIGTERM.
using System;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace Topshelf
{
    public static class HostFactory
    {
        public static void Run(Action<HostConfigurator> configure)
        {
            var host = new HostConfigurator();
            configure(host);

            Console.WriteLine("Service name: " + host.ServiceName);
            Console.WriteLine("Display name: " + host.DisplayName);
            Console.WriteLine("Description: " + host.Description);
            if (host.Prompt)
            {
                Console.WriteLine("Run as: prompt (asked only when installing; this stand-in always runs in the console)");
            }

            // Under Mono, Console.CancelKeyPress only fires on a terminal and SIGTERM raises no
            // event, so both signals are caught here; this also holds one that comes during start.
            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };

            object service;
            try
            {
                service = host.Construct(host.ServiceName);
                host.Start(service);
            }
            catch (Exception e)
            {
                Console.WriteLine("The service failed to start: " + e);
                return;
            }
            Console.WriteLine("Started in the console; press Ctrl+C to stop.");

            UnixSignal.WaitAny(signals);
            Console.WriteLine("Stopping...");
            host.Stop(service);
            Console.WriteLine("Stopped.");
        }
    }
}
