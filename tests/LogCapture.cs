using System;
using System.Diagnostics;
using System.IO;

internal static class LogCapture
{
    /// <summary>
    /// Runs the action and returns the library's log lines written meanwhile.
    /// </summary>
    public static string Of(Action action)
    {
        var log = new StringWriter();
        var listener = new TextWriterTraceListener(log);
        Trace.Listeners.Add(listener);
        try
        {
            action();
        }
        finally
        {
            Trace.Listeners.Remove(listener);
        }

        return log.ToString();
    }
}
