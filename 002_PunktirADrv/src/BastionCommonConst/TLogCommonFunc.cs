/*
 * All writes go through one lock, and each write opens, appends to and closes the file. IO and
 * access-rights failures while writing are swallowed, so a logging failure does not reach the
 * caller.
 */
using System;
using System.IO;

namespace BastionCommonConst
{
    /// <summary>
    /// Logs shared by drivers and configurators: timestamped lines in text files of the Logs folder
    /// beside the assembly, one file per log name and day.
    /// </summary>
    internal static class TLogCommonFunc
    {
        private static readonly object FLock = new object();

        public static string LogDir => Path.Combine(Path.GetDirectoryName(typeof(TLogCommonFunc).Assembly.Location), "Logs");

        public static void ErrorMes(string AText, params object[] AArgs)
        {
            WriteLog2("ERROR " + Format(AText, AArgs), "Errors");
        }

        public static void DebugMes(string AText, params object[] AArgs)
        {
            WriteLog2("DEBUG " + Format(AText, AArgs), "Debug");
        }

        public static void WriteLog2(string AData, string ALogName)
        {
            try
            {
                lock (FLock)
                {
                    Directory.CreateDirectory(LogDir);
                    // For example, ErrorMes("Code {0}", 5) appends a line with the time and "ERROR
                    // Code 5" to the Errors file named with that day's yyyyMMdd.
                    File.AppendAllText(Path.Combine(LogDir, $"{ALogName}_{DateTime.Now:yyyyMMdd}.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {AData}{Environment.NewLine}");
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static string Format(string AText, object[] AArgs)
        {
            // Without arguments, the text is not passed to string.Format, so braces in it are
            // written as they are. With arguments, a malformed format throws FormatException to
            // the caller, outside the write's catch.
            return (AArgs == null || AArgs.Length == 0) ? AText : string.Format(AText, AArgs);
        }
    }
}
