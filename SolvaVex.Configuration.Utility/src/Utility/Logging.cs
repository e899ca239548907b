/*
 * Extension methods for Serilog loggers that write a start or end line with the calling member's
 * name, which CallerMemberName fills in. They log at Debug unless told otherwise, and the global
 * using static makes them available in every file of the project.
 */
global using static SolvaVex.Configuration.Utility.Utility.Logging;
using System.Runtime.CompilerServices;
using Serilog;
using Serilog.Events;

namespace SolvaVex.Configuration.Utility.Utility
{
    /// <summary>
    /// Marks where a method's work starts and ends in the log.
    /// </summary>
    public static class Logging
    {
        public static void LogStart(this ILogger logger, LogEventLevel level = LogEventLevel.Debug, [CallerMemberName] string memberName = "")
        {
            logger.Write(level, "{Member} started", memberName);
        }

        public static void LogEnd(this ILogger logger, LogEventLevel level = LogEventLevel.Debug, [CallerMemberName] string memberName = "")
        {
            logger.Write(level, "{Member} ended", memberName);
        }
    }
}
