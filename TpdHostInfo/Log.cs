using System;
using System.IO;

namespace TpdHostInfo
{
    /// <summary>
    /// Trace levels, from errors only (Minimal) to everything (Verbose).
    /// </summary>
    public enum TraceLevel
    {
        Minimal = 1,
        Medium = 2,
        Info = 3,
        Detail = 4,
        Verbose = 5
    }

    /// <summary>
    /// Settings shared by both logs: the highest level written and how many log files are kept.
    /// </summary>
    public class LogBase
    {
        public static int TraceLevel = (int)TpdHostInfo.TraceLevel.Verbose;
        public static int MaxLogfileNumber = 5;
    }

    /// <summary>
    /// Appends to one file a day in the log folder beside this assembly.
    /// </summary>
    public class Log : LogBase
    {
        private static readonly object sync = new object();
        private static StreamWriter writer;
        private static string fileName;
        private static int prunedFor;

        /// <summary>
        /// Writes the line when level is within TraceLevel. Opening a new day's file, or a changed
        /// MaxLogfileNumber, deletes the oldest files beyond MaxLogfileNumber. Logging never
        /// throws to its caller.
        /// </summary>
        public static void Write(TraceLevel level, string message)
        {
            if ((int)level > TraceLevel) return;
            lock (sync)
            {
                try
                {
                    string dir = Path.Combine(Path.GetDirectoryName(typeof(Log).Assembly.Location), "log");
                    string name = Path.Combine(dir, "TpdHostAgent_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                    if (name != fileName)
                    {
                        Directory.CreateDirectory(dir);
                        if (writer != null) writer.Dispose();
                        // The service and the CLI share the file, so each line is put at its end.
                        writer = new StreamWriter(new FileStream(name, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete));
                        writer.AutoFlush = true;
                        fileName = name;
                        prunedFor = 0;
                    }
                    if (prunedFor != MaxLogfileNumber)
                    {
                        // The names sort by date, oldest first.
                        string[] files = Directory.GetFiles(dir, "TpdHostAgent_*.log");
                        Array.Sort(files);
                        for (int i = 0; i < files.Length - MaxLogfileNumber; i++) File.Delete(files[i]);
                        prunedFor = MaxLogfileNumber;
                    }
                    writer.BaseStream.Seek(0, SeekOrigin.End);
                    writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + (int)level + "] " + message);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>
    /// Writes to System.Diagnostics.Trace, gated by the same TraceLevel as Log.
    /// </summary>
    public class LogMyTrace : LogBase
    {
        public static void Write(TraceLevel level, string message)
        {
            if ((int)level <= TraceLevel) System.Diagnostics.Trace.WriteLine("TpdHostAgent: " + message);
        }
    }
}
