// Stands in for Topshelf's ServiceConfigurator<T>. Topshelf isn't available here, so this small
// stand-in only records how to build, start and stop the service.
using System;

namespace Topshelf
{
    public class ServiceConfigurator<T>
    {
        internal Func<string, T> Construct;
        internal Action<T> Start;
        internal Action<T> Stop;

        public void ConstructUsing(Func<string, T> factory)
        {
            Construct = factory;
        }

        public void WhenStarted(Action<T> start)
        {
            Start = start;
        }

        public void WhenStopped(Action<T> stop)
        {
            Stop = stop;
        }
    }
}
