// Stands in for Topshelf's HostFactory. Topshelf isn't available here, so this small stand-in
// runs the service in the console until Ctrl+C, SIGINT or SIGTERM.
using System;
using System.Reflection;
using System.Threading;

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

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            WatchUnixSignals(stop);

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

            stop.WaitOne();
            Console.WriteLine("Stopping...");
            host.Stop(service);
            Console.WriteLine("Stopped.");
        }

        // Under Mono, Console.CancelKeyPress only fires when the console is a terminal, and
        // SIGTERM never raises AppDomain.ProcessExit, so SIGINT and SIGTERM are also caught with
        // Mono.Unix.UnixSignal. Mono.Posix is loaded by name, so nothing references it at build time.
        static void WatchUnixSignals(ManualResetEvent stop)
        {
            if (Type.GetType("Mono.Runtime") == null)
            {
                return;
            }
            Array signals;
            MethodInfo waitAny;
            try
            {
                var posix = Assembly.Load("Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
                Type signalType = posix.GetType("Mono.Unix.UnixSignal", true);
                Type signumType = posix.GetType("Mono.Unix.Native.Signum", true);
                signals = Array.CreateInstance(signalType, 2);
                signals.SetValue(Activator.CreateInstance(signalType, Enum.Parse(signumType, "SIGINT")), 0);
                signals.SetValue(Activator.CreateInstance(signalType, Enum.Parse(signumType, "SIGTERM")), 1);
                waitAny = signalType.GetMethod("WaitAny", new[] { signals.GetType() });
            }
            catch (Exception e)
            {
                Console.WriteLine("Mono.Posix is missing, so only Ctrl+C in a terminal stops the service: " + e.Message);
                return;
            }

            var thread = new Thread(() =>
            {
                waitAny.Invoke(null, new object[] { signals });
                stop.Set();
            });
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
