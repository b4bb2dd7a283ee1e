/*
 * Appends time-stamped lines to the file named by cozyMain._sLogPath and writes nothing while that
 * path is null or empty. Error lines are always written, while debug lines only appear when the
 * level is DEBUG.
 */
using System;
using System.IO;
using CozyMQFramework;

namespace CozyMQ.Core
{
    //Writes to the log file set by cozyMain.SetLogPathAndLevel
    public static class FileLogger
    {
        private static readonly object _objLock = new object();

        public static void LogDebugSource(string sText)
        {
            if (cozyMain._sLogLevel == cozyMain.LogLevel.DEBUG)
                WriteLine("DEBUG", sText);
        }

        public static void LogErrorSource(string sText)
        {
            WriteLine("ERROR", sText);
        }

        private static void WriteLine(string sLevel, string sText)
        {
            if (string.IsNullOrEmpty(cozyMain._sLogPath))
                return;

            // The lock stops threads of this process from interleaving lines. Each line opens the
            // file, appends to it and closes it again.
            lock (_objLock)
            {
                // Each line is the local time to the millisecond, the level, then the text.
                File.AppendAllText(cozyMain._sLogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + sLevel + " " + sText + Environment.NewLine);
            }
        }
    }
}
