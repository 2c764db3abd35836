/*
 * Writes messages to the Windows Application event log, keeping one SysLog per source name in a
 * static dictionary. Every write passes through the three-argument WriteEntry, which under one
 * lock may mirror the message to Trace, finds or creates the source's SysLog and writes a
 * tick-stamped entry.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace TalriVia
{
    public class EVENTLOG
    {
        public enum EventType
        {
            Brief,
            Verbose,
            Debug,
            Error
        }

        private static object lock_obj = new object();

        /// <summary>
        /// Copied into each SysLog when its source is first seen; later changes affect only sources
        /// not yet used.
        /// </summary>
        public static EventType OutputEventType = EventType.Verbose;

        private static Dictionary<string, SysLog> LogHandles;

        public static bool TraceOverride = false;

        public static void WriteEntry(string Message)
        {
            WriteEntry(Message, EventType.Verbose);
        }

        /// <summary>
        /// Taken from the calling assembly on the first call without a source, then reused for
        /// every such call.
        /// </summary>
        private static string DefaultName;

        public static void WriteEntry(string Message, EventType Level)
        {
            if (DefaultName == null)
            {
                DefaultName = Path.GetFileNameWithoutExtension(Assembly.GetCallingAssembly().CodeBase);
            }
            WriteEntry(DefaultName, Message, Level);
        }

        public static void WriteEntry(string Source, string Message, EventType Level)
        {
            if (Message != null)
            {
                // The lock covers creating the dictionary and looking up the source, so no source
                // ever gets two handles.
                lock (lock_obj)
                {
                    if (TraceOverride)
                        System.Diagnostics.Trace.WriteLine("[" + System.DateTime.Now.Ticks + "] " + Source + ": " + Message);

                    if (LogHandles == null)
                    {
                        LogHandles = new Dictionary<string, SysLog>();
                    }

                    SysLog Handle;
                    if (!LogHandles.TryGetValue(Source, out Handle))
                    {
                        Handle = new SysLog("Application", Source, OutputEventType);
                        LogHandles.Add(Source, Handle);
                    }
                    Handle.WriteEntry("[" + System.DateTime.Now.Ticks + "] " + Message, Level);
                }

            }
        }

        private class SysLog : EventLog
        {
            private EventType LogLevel;

            /// <summary>
            /// Construction errors are swallowed, so a handle is cached even if it cannot write.
            /// </summary>
            public SysLog(string Application, string Source, EventType LogLevel) : base()
            {
                try
                {
                    this.Log = Application;
                    this.Source = Source;
                    this.LogLevel = LogLevel;
                }
                catch { }
            }

            
            /// <summary>
            /// Error bypasses the threshold; otherwise the order Brief &lt; Verbose &lt; Debug
            /// decides, so with LogLevel Verbose, Debug is dropped. Write failures are swallowed.
            /// </summary>
            public void WriteEntry(string Message, EventType Type)
            {
                try
                {
                    if (Type == EventType.Error)
                    {
                        base.WriteEntry(Message, EventLogEntryType.Error);
                    }
                    else if (Type <= LogLevel)
                    {
                        base.WriteEntry(Message, EventLogEntryType.Information);
                    }
                }
                catch { }
            }
                        
        }
    }
}
