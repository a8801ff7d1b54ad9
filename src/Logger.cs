/*
 * Appends one line per call to a log file in the temp folder, holding the local time, the source
 * and the exception message, and creates the file if it is absent.
 */
using System;
using System.IO;

namespace IXVEVO.BRCU
{
    public class Logger
    {
        private static readonly string LogFile = Path.Combine(Path.GetTempPath(), "HPBRCU.log");

        public void Log(string source, Exception e)
        {
            File.AppendAllText(LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + source + ": " + e.Message + Environment.NewLine);
        }
    }
}
