/*
 * Holds the log level enumeration and turns a configuration string into a level.
 */
using System;

namespace TalriVia
{
    public class Logs
    {

        public enum LogLevels { NONE, BRIEF, VERBOSE, DEBUG };

        /// <summary>
        /// Matches case-insensitively through ToUpper; unrecognised text, as well as "NONE", gives
        /// NONE, and a null string throws.
        /// </summary>
        public static LogLevels GetLogLevel(String LogLevelString)
        {
            switch (LogLevelString.ToUpper())
            {
                case "DEBUG":
                    return LogLevels.DEBUG;
                case "VERBOSE":
                    return LogLevels.VERBOSE;
                case "BRIEF":
                    return LogLevels.BRIEF;
                default:
                    return LogLevels.NONE;
            }
        }
    }
}
