/*
 * Carries a log message and its log type through an event, with the type defaulting to Debug when
 * the caller omits it.
 */
using System;
using SmartInspectLogging;
namespace Veldadex.Controller
{  
    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(string Msg, LogType LogType = LogType.Debug)
        {
            msg = Msg;
            logType = LogType;
        }
        public string msg { get; set; }

        public LogType logType { get; set; }

    }
}
