using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace Quavilor.SecondScreen.Diagnostics
{
    /// <summary>
    /// Writes the library's log lines to the trace listeners, each led by the calling class and
    /// method.
    /// </summary>
    public static class Log
    {
        public static void Write(string message, [CallerFilePath] string callerFile = "", [CallerMemberName] string callerMethod = "")
        {
            Trace.WriteLine($"[{Path.GetFileNameWithoutExtension(callerFile)}.{callerMethod}] {message}");
        }

        /// <summary>
        /// Keeps the first two characters and hides the rest, so names and serial numbers do not
        /// appear in logs.
        /// </summary>
        public static string MaskString(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            var shown = text.Length > 2 ? 2 : 0;
            return text.Substring(0, shown) + new string('*', text.Length - shown);
        }
    }
}
