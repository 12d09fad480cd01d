// Stands in for Gurock SmartInspect's Session. SmartInspect isn't available here, so this small
// stand-in passes each entry with its level to the SmartInspect object.
using System;

namespace Gurock.SmartInspect
{
    public class Session
    {
        readonly SmartInspect parent;

        internal Session(SmartInspect parent)
        {
            this.parent = parent;
        }

        public void LogMessage(string title)
        {
            parent.Write(Level.Message, title);
        }

        public void LogWarning(string title)
        {
            parent.Write(Level.Warning, title);
        }

        public void LogError(string title)
        {
            parent.Write(Level.Error, title);
        }

        public void LogException(string title, Exception e)
        {
            parent.Write(Level.Error, title + ": " + e);
        }
    }
}
