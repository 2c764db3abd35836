/*
 * Base for log writers: the constructor used decides whether DoingRemoteLogging is set, and every
 * WriteEvent overload does nothing until a subclass overrides it.
 */
using System.IO;

namespace TalriVia
{
    abstract public class LoggingClient
    {
        protected bool DoingRemoteLogging;
        string RemoteServerUrl;
        protected string LogName;
        /// <summary>
        /// Starts at BRIEF; nothing in this base class reads it.
        /// </summary>
        public Logs.LogLevels CurrentLogLevel = Logs.LogLevels.BRIEF;

        public LoggingClient(string LogName)
        {
            DoingRemoteLogging = false;
            this.LogName = LogName;
        }
        public LoggingClient(string ServerUrl, string LogName)
        {
            DoingRemoteLogging = true;
            this.RemoteServerUrl = ServerUrl;
            this.LogName = LogName;
        }

        virtual public void WriteEvent(Logs.LogLevels EventLevel, string Process, string Message, string Debug) { }
        virtual public void WriteEvent(string Process, string Message, string Debug) { }
        virtual public void WriteEvent(string Process, string Message, Stream Debug) { }
    }
}
