/*
 * Appends timestamped lines to a per-day file in a log folder under the current working directory;
 * Exception builds one line and hands it to Log.
 */
using System;
using System.IO;

namespace ZalriTix_Library.Services
{
    /// <summary>
    /// Appends dated lines to log\yyyyMMdd.log in the working folder.
    /// </summary>
    public static class loggerService
    {
        private static readonly object fileLock = new object();

        public static void Exception(Exception ex = null, string path = null, string message = null)
        {
            // Null parts join as empty strings, so Trim drops only the outer spaces; a double
            // space can remain inside.
            Log(string.Join(" ", new[] { message, path, ex?.ToString() }).Trim());
        }

        public static void Log(string text)
        {
            lock (fileLock)
            {
                Directory.CreateDirectory("log");
                File.AppendAllText(Path.Combine("log", DateTime.Now.ToString("yyyyMMdd") + ".log"), DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + " " + text + Environment.NewLine);
            }
        }
    }
}
