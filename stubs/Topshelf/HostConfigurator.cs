// Stands in for Topshelf's HostConfigurator. Topshelf isn't available here, so this small
// stand-in only records the settings that HostFactory.Run uses.
using System;

namespace Topshelf
{
    public class HostConfigurator
    {
        internal string ServiceName;
        internal string DisplayName;
        internal string Description;
        internal bool Prompt;
        internal Func<string, object> Construct;
        internal Action<object> Start;
        internal Action<object> Stop;

        public void Service<T>(Action<ServiceConfigurator<T>> configure)
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            Construct = name => service.Construct(name);
            Start = s => service.Start((T)s);
            Stop = s => service.Stop?.Invoke((T)s);
        }

        public void RunAsPrompt()
        {
            // This stub only records the flag for HostFactory to print. In Topshelf, RunAsPrompt
            // makes installing the service ask for the account's credentials.
            Prompt = true;
        }

        public void SetDescription(string description)
        {
            Description = description;
        }

        public void SetDisplayName(string displayName)
        {
            DisplayName = displayName;
        }

        public void SetServiceName(string serviceName)
        {
            ServiceName = serviceName;
        }
    }
}
