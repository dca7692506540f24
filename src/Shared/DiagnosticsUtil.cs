/*
 * Holds a process-wide trace callback; Main points it at its own logger.
 */
using System;
using System.Diagnostics;

namespace Shared
{
    internal static class DiagnosticsUtil
    {
        public static Action<TraceEventType, string> TraceEventHandler { get; set; }
    }
}
