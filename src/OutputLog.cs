/*
 * Enumerates where output log events are sent and the severity or detail level of each event.
 */
using AutoMate.Plugins;
using System.Diagnostics;

namespace AutoMate.Tasks
{
    public enum OutputLogEventTargetType
    {
        All,
        AutoMateLog,
        WindowsEventLog
    }

    public enum OutputLogEventType
    {
        Info,
        Warning,
        Error,
        Verbose,
        Debug
    }
}
